/*
 * Plain data holder for a named area that refers to a georeferencing record by id.
 */
namespace CloudantService.Domain.Model
{
    public class Area
    {
        public long Id { get; set; }
        public long GeoreferencingId { get; set; }
        public string Name { get; set; }
    }
}
