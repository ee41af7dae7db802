// Stand-in for ASP.NET Identity (Microsoft.AspNet.Identity), which is not served here: only the
// members that AccountController and AuthRepository call. Users are created with a salted PBKDF2
// password hash and found by name and password, in the database of the given context.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
        {
            Errors = errors;
            Succeeded = errors.Length == 0;
        }

        public bool Succeeded { get; private set; }

        public IEnumerable<string> Errors { get; private set; }
    }

    public class UserManager<TUser> : IDisposable where TUser : IdentityUser
    {
        private readonly UserStore<TUser> store;

        public UserManager(UserStore<TUser> store)
        {
            this.store = store;
        }

        public Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            // This stub refuses only a name that is already taken. The library's UserManager also
            // runs its user and password validators before it saves.
            if (store.Users.Any(u => u.UserName == user.UserName))
                return Task.FromResult(new IdentityResult("Name " + user.UserName + " is already taken."));

            user.Id = Guid.NewGuid().ToString();
            user.PasswordHash = Hash(password, NewSalt());
            store.Users.Add(user);
            store.Context.SaveChanges();
            return Task.FromResult(new IdentityResult());
        }

        public Task<TUser> FindAsync(string userName, string password)
        {
            TUser user = store.Users.FirstOrDefault(u => u.UserName == userName);
            if (user != null && user.PasswordHash != Hash(password, Convert.FromBase64String(user.PasswordHash).Take(16).ToArray()))
                user = null;
            return Task.FromResult(user);
        }

        /// <summary>
        /// Does nothing here, while the library's UserManager disposes its store.
        /// </summary>
        public void Dispose()
        {
        }

        private static byte[] NewSalt()
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            return salt;
        }

        // Base64 of the salt followed by the PBKDF2 key of the password.
        private static string Hash(string password, byte[] salt)
        {
            // Unlike the library, which puts a format byte before the salt, this stub stores only
            // the salt followed by the key.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password ?? "", salt, 1000))
                return Convert.ToBase64String(salt.Concat(pbkdf2.GetBytes(32)).ToArray());
        }
    }
}

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public string Id { get; set; }

        public string UserName { get; set; }

        public string PasswordHash { get; set; }
    }

    public class UserStore<TUser> where TUser : IdentityUser
    {
        public UserStore(System.Data.Entity.DbContext context)
        {
            Context = context;
        }

        public System.Data.Entity.DbContext Context { get; private set; }

        public System.Data.Entity.DbSet<TUser> Users
        {
            get { return Context.Set<TUser>(); }
        }
    }
}
