/*
 * Contract for persisting a user name and password pair.
 */
using System.Threading.Tasks;

namespace LanviVo.Core.Interfaces
{
    public interface ICredentialStore
    {
        /// <summary>
        /// The nullable tuple allows a result with no credentials.
        /// </summary>
        Task<(string UserName, string Password)?> GetCredentialsAsync();
        Task SaveCredentialsAsync(string userName, string password);
        Task ClearCredentialsAsync();
    }
}
