/*
 * Contract for showing confirmation and alert dialogs asynchronously.
 */
using System.Threading.Tasks;

namespace LanviVo.Core.Interfaces
{
    public interface IAlertService
    {
        Task<bool> ConfirmAsync(string title, string message, string accept, string cancel);
        /// <summary>
        /// Close label defaults to "Rendben" when omitted.
        /// </summary>
        Task AlertAsync(string title, string message, string close = "Rendben");

    }
}
