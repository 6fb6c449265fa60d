/*
 * Contract for route-based navigation, optionally with parameters, going back, and showing popups
 * by name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanviVo.Core.Interfaces
{
    public interface INavigationService
    {
        Task NavigateToAsync(string route);
        Task NavigateToAsync(string route, IDictionary<string, object> parameters);
        Task GoBackAsync();
        /// <summary>
        /// The result is untyped and nullable, so callers must cast it.
        /// </summary>
        Task<object?> ShowPopupAsync(string popupName);
    }
}
