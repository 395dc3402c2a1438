/*
 * Records whether one user has read one notification, using the two ids.
 */
namespace CloudantService.Domain.Model
{
    public class UserNotify
    {
        public bool Read { get; set; }

        public long UserId { get; set; }

        public long NotifyId { get; set; }
    }
}
