/*
 * Contract for asynchronously opening a URL through a platform browser.
 */
using System.Threading.Tasks;

namespace LanviVo.Core.Interfaces
{
    public interface IBrowserService
    {
        Task OpenUrlAsync(string url);
    }
}
