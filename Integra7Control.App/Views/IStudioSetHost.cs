/*
 * Describes what a studio-set view needs from its host: MIDI access, settings, studio-set
 * selection, reading and renaming of names, tone naming, saving settings, and part refresh.
 */
using System.Threading.Tasks;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;

namespace Integra7Control.App.Views;

public interface IStudioSetHost
{
    Integra7Midi Midi { get; }
    WorkbenchSettings Settings { get; }
    string? CheckStudioSetConnection();
    Task SelectStudioSetAsync(int number);
    string? SetCurrentStudioSetName(string name);
    Task<string?> ReadCurrentStudioSetNameAsync();
    string GetStudioSetName(int number);
    /// <summary>
    /// Unlike GetStudioSetName, the result is nullable, so callers must handle a missing name.
    /// </summary>
    string? GetKnownStudioSetName(int number);
    void UpdateStudioSetName(int number, string name);
    Task<string?> ReadStudioSetNamesAsync(int first, int count);
    string ToneName(int msb, int lsb, int patch);
    void SaveSettings();
    void RefreshParts();
}
