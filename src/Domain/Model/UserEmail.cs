/*
 * Plain data holder for a user's name, email address and default language.
 */
namespace CloudantService.Domain.Model
{
    public class UserEmail
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string DefaultLanguage { get; set; }
    }
}
