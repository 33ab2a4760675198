/*
 * The sign-in and sign-out calls, each reporting success as a bool.
 */
using System.Threading.Tasks;

namespace SyviTra.Services
{
    public interface IAccountService
    {
        Task<bool> LoginAsync();

        Task<bool> LogoutAsync();
    }
}
