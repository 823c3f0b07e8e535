using System;
using System.IO;
using Newtonsoft.Json;

namespace Melrivik.Models
{
    /// <summary>
    /// The signed-in user, kept in a file in the user's application-data folder so that the next
    /// start still knows them.
    /// </summary>
    public class UserModel
    {
        private static readonly string userFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melrivik", "user.json");

        public string userName { get; set; }
        public string userEmail { get; set; }
        public string userPassword { get; set; }
        public string userKey { get; set; }

        public static bool isLogged()
        {
            return File.Exists(userFile);
        }

        /// <summary>
        /// The stored user, or null when none is stored.
        /// </summary>
        public static UserModel GetCurentUser()
        {
            return isLogged() ? JsonConvert.DeserializeObject<UserModel>(File.ReadAllText(userFile)) : null;
        }

        public static void ClearCurrentUser()
        {
            File.Delete(userFile);
        }

        /// <summary>
        /// Stores user as the signed-in user, in place of any stored before.
        /// </summary>
        public void SetClientUsers(UserModel user)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(userFile));
            File.WriteAllText(userFile, JsonConvert.SerializeObject(user));
        }
    }
}
