/*
 * Creates and checks account users through ASP.NET Identity's UserManager, which stores them
 * through a UserStore over the service's one entity context. The context and the manager are
 * created together for each repository instance, share its lifetime, and are both released in
 * Dispose.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using RalvaRa.Models;

namespace RalvaRa
{
    /// <summary>
    /// Users of the account routes, kept in the service's own database (table AspNetUsers).
    /// </summary>
    public class AuthRepository : IDisposable
    {
        private TryNFeOnlineEntities _ctx;

        private UserManager<IdentityUser> _userManager;

        public AuthRepository()
        {
            _ctx = new TryNFeOnlineEntities();
            _userManager = new UserManager<IdentityUser>(new UserStore<IdentityUser>(_ctx));
        }

        /// <summary>
        /// Only the user name is set; the manager hashes the password, and a duplicate name or a
        /// rejected password comes back as a failed IdentityResult carrying errors rather than as
        /// an exception.
        /// </summary>
        public async Task<IdentityResult> RegisterUser(UserModel userModel)
        {
            IdentityUser user = new IdentityUser
            {
                UserName = userModel.UserName
            };

            return await _userManager.CreateAsync(user, userModel.Password);
        }

        /// <summary>
        /// Yields null when the name is unknown or the password does not match its stored hash.
        /// </summary>
        public async Task<IdentityUser> FindUser(string userName, string password)
        {
            return await _userManager.FindAsync(userName, password);
        }

        public void Dispose()
        {
            _ctx.Dispose();
            _userManager.Dispose();
        }
    }
}
