/*
 * Carries the user name and password that the account routes receive; both are marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace RalvaRa.Models
{
    public class UserModel
    {
        [Required]
        public string UserName { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
