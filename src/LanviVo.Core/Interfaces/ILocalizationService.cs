/*
 * Contract for looking up localized strings by key and switching the active culture among a listed
 * set, with change notification.
 */
using System;
using System.Collections.Generic;

namespace LanviVo.Core.Interfaces
{
    public interface ILocalizationService
    {
        string CurrentCulture { get; }
        string GetString(string key);
        void SetCulture(string culture);
        event EventHandler? CultureChanged;
        IReadOnlyList<string> AvailableCultures { get; }
    }
}
