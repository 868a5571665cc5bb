// Stand-in for Firebase Authentication (Firebase.Auth): a server that can't be reached from here; sign-in is anonymous and local,
// one stable user per data folder kept in <data folder>/firebase/auth_user.json; no network.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Firebase.Auth
{
    public sealed class FirebaseAuth
    {
        static FirebaseAuth _defaultInstance;

        FirebaseUser _currentUser;
        string _userFolder;

        FirebaseAuth() { }

        public static FirebaseAuth DefaultInstance => _defaultInstance ?? (_defaultInstance = new FirebaseAuth());

        /// <summary>The user signed in on this data folder, or null before the first sign-in there (sign-in persists, as in the SDK).</summary>
        public FirebaseUser CurrentUser
        {
            get
            {
                string folder = UnityEngine.Application.persistentDataPath;
                if (_currentUser == null || _userFolder != folder)
                {
                    _userFolder = folder;
                    _currentUser = FirebaseUser.Load(folder);
                }
                return _currentUser;
            }
        }

        /// <summary>Signs in anonymously: returns the user already signed in on this data folder, else creates one with a new id.</summary>
        public Task<AuthResult> SignInAnonymouslyAsync()
        {
            FirebaseUser user = CurrentUser;
            if (user == null)
            {
                user = FirebaseUser.Create(_userFolder);
                _currentUser = user;
            }
            return Task.FromResult(new AuthResult(user));
        }
    }

    public sealed class FirebaseUser
    {
        sealed class Record
        {
            public string UserId;
            public string DisplayName;
        }

        readonly string _file;
        readonly Record _record;

        FirebaseUser(string file, Record record)
        {
            _file = file;
            _record = record;
        }

        public string UserId => _record.UserId;
        public string DisplayName => _record.DisplayName ?? string.Empty;

        /// <summary>Stores the profile's display name (a null name leaves it unchanged, as in the SDK).</summary>
        public Task UpdateUserProfileAsync(UserProfile profile)
        {
            if (profile == null) return Task.FromException(new ArgumentNullException(nameof(profile)));
            if (profile.DisplayName != null) _record.DisplayName = profile.DisplayName;
            Save();
            return Task.CompletedTask;
        }

        /// <summary>An id token that only this stand-in issues; no server would accept it, and none is ever asked.</summary>
        public Task<string> TokenAsync(bool forceRefresh)
        {
            // forceRefresh is ignored and the same string always comes back, while the SDK fetches
            // a fresh token from the server when it is true.
            return Task.FromResult("standin-local-token." + UserId);
        }

        internal static string FileIn(string folder) => Path.Combine(folder, "firebase", "auth_user.json");

        internal static FirebaseUser Load(string folder)
        {
            string file = FileIn(folder);
            string json = LocalFiles.ReadAllTextOrNull(file);
            if (string.IsNullOrEmpty(json)) return null;
            Record record;
            try { record = JsonConvert.DeserializeObject<Record>(json); }
            catch (JsonException) { return null; }
            if (record == null || string.IsNullOrEmpty(record.UserId)) return null;
            return new FirebaseUser(file, record);
        }

        internal static FirebaseUser Create(string folder)
        {
            var user = new FirebaseUser(FileIn(folder), new Record { UserId = LocalFiles.NewId(28) });
            user.Save();
            return user;
        }

        void Save()
        {
            LocalFiles.WriteAllTextAtomic(_file, JsonConvert.SerializeObject(_record, Formatting.Indented));
        }
    }

    /// <summary>What a sign-in returns.</summary>
    public sealed class AuthResult
    {
        internal AuthResult(FirebaseUser user) { User = user; }

        public FirebaseUser User { get; }
    }

    /// <summary>The profile fields to change in FirebaseUser.UpdateUserProfileAsync.</summary>
    public sealed class UserProfile
    {
        /// <summary>
        /// Only the display name is carried; the SDK's UserProfile also has PhotoUrl.
        /// </summary>
        public string DisplayName { get; set; }
    }
}
