/*
 * Declares sign-in checking, credential changes, listing, and saving and loading of the stored
 * user list.
 */
namespace CSharp_RestAPI
{
    public interface IUserService
    {
        User? Authenticate(string username, string password);
        bool UpdateCredentials(string oldUsername, string oldPassword, string newUsername, string newPassword);
        IEnumerable<User>? GetAll();
        void SaveUsers();
        void LoadUsers();
    }
}
