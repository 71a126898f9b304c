/*
 * Loads and saves the whole AppSettings object as one unit.
 */
using NorlaRix.Core.Settings;

namespace NorlaRix.Core.Abstractions;

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}
