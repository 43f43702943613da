/*
 * Key-value settings with a typed get that takes a default, plus save, delete, an existence check,
 * a string change event and a ReadOnly switch.
 */
using System;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ISettingsProvider
    {
        event EventHandler<string> SettingChanged;
        bool ReadOnly { get; set; }
        T GetSetting<T>(string key, T defaultValue = default);
        void SaveSetting<T>(string key, T value);
        void DeleteSetting(string key);
        bool SettingExists(string key);
    }
}
