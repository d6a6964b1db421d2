namespace CSharp_RestAPI
{
    public class User
    {
        public string? Username { get; set; }
        public string? PasswordHash { get; set; }
        public string? PasswordSalt { get; set; }
    }

    public class AuthenticateModel
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
    }

    public class UpdateCredentialsModel
    {
        public string? CurrentUsername { get; set; }
        public string? CurrentPassword { get; set; }
        public string? NewUsername { get; set; }
        public string? NewPassword { get; set; }
    }

    public class UserService : IUserService
    {
        private readonly string UsersFilePath;
        private const int HashIterations = 210000;
        private List<User>? _users;

        public UserService(IConfiguration config)
        {
            // The file sits beside the executable, so each deployment keeps its own account list.
            UsersFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
            LoadUsers();
            // If no users are loaded, create a new user list with the default user
            if (_users == null || !_users.Any())
            {
                string passwordHash, passwordSalt;
                // Seeds the default account the settings name (DefaultUser) whenever the file is
                // missing, empty or deserializes to an empty list, and writes it straight back to disk.
                CreatePasswordHash(config["DefaultUser:Password"]!, out passwordHash, out passwordSalt);
                _users = new List<User>
                {
                   new User { Username = config["DefaultUser:Username"], PasswordHash = passwordHash, PasswordSalt = passwordSalt }
                };
                SaveUsers();
            }
        }

        public User? Authenticate(string username, string password)
        {
            // SingleOrDefault throws if two stored users share a username, so names must stay
            // unique in the file.
            var user = _users?.SingleOrDefault(x => x.Username == username);

            // return null if user not found
            if (user == null || !VerifyPasswordHash(password, user.PasswordHash!, user.PasswordSalt!))
                return null;

            // Authentication successful
            return user;
        }

        public bool UpdateCredentials(string? oldUsername, string? oldPassword, string? newUsername, string? newPassword)
        {
            var user = _users!.SingleOrDefault(x => x.Username == oldUsername);

            // Verify old credentials first
            if (user == null || !VerifyPasswordHash(oldPassword!, user.PasswordHash!, user.PasswordSalt!))
            {
                System.Diagnostics.Trace.WriteLine("Current username or password is incorrect");
                return false;
            }

            // A name another user has is refused, so each name stays unique and lookups by it work
            if (_users!.Any(x => x != user && x.Username == newUsername))
            {
                throw new ApplicationException("Username is already taken");
            }

            // Update user credentials

            CreatePasswordHash(newPassword!, out string passwordHash, out string passwordSalt);
            user.Username = newUsername;
            user.PasswordHash = passwordHash;
            user.PasswordSalt = passwordSalt;
            // The file is rewritten only after verification succeeds, so a failed attempt leaves
            // it untouched.
            SaveUsers(); // Save updated users

            return true;
        }

        public IEnumerable<User>? GetAll()
        {
            return _users;
        }

        public void SaveUsers()
        {
            string jsonString = System.Text.Json.JsonSerializer.Serialize(_users);
            // Overwrites the whole file with the in-memory list; edits made to the file since
            // loading are lost.
            File.WriteAllText(UsersFilePath, jsonString);
        }

        public void LoadUsers()
        {
            if (File.Exists(UsersFilePath))
            {
                string jsonString = File.ReadAllText(UsersFilePath);
                // A file containing the JSON literal null yields a null list, which the
                // constructor replaces with the default admin.
                _users = System.Text.Json.JsonSerializer.Deserialize<List<User>>(jsonString);
            }
            else
            {
                _users = new List<User>(); // Initialize an empty list if the file doesn't exist
            }
        }

        private static void CreatePasswordHash(string password, out string passwordHash, out string passwordSalt)
        {
            // A random 16-byte salt and PBKDF2 with many iterations, so each guess against a leaked
            // file costs as much as a sign-in.
            byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            passwordSalt = Convert.ToBase64String(salt);
            passwordHash = Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                password, salt, HashIterations, System.Security.Cryptography.HashAlgorithmName.SHA512, 64));
        }

        private static bool VerifyPasswordHash(string password, string storedHash, string storedSalt)
        {
            // A 16-byte salt is a PBKDF2 one; any other is the 128-byte HMAC key of a file written
            // before, reused as the key, so those users still sign in.
            byte[] salt = Convert.FromBase64String(storedSalt);
            using (var hmac = new System.Security.Cryptography.HMACSHA512(salt))
            {
                var computedHash = salt.Length == 16
                    ? System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, System.Security.Cryptography.HashAlgorithmName.SHA512, 64)
                    : hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
                // Compares the Base64 text of both hashes in fixed time, so comparison time does
                // not reveal how many leading bytes match.
                return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(computedHash)),
                    System.Text.Encoding.UTF8.GetBytes(storedHash));
            }
        }
    }
}
