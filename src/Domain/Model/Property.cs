/*
 * Plain data holder for a property with its timezone, owner, a UTC offset and the ids of linked
 * records.
 */
namespace CloudantService.Domain.Model
{
    public class Property
    {
        public long Id { get; set; }

        public string Timezone { get; set; }

        public string Owner { get; set; }

        public short offsetUTC { get; set; }

        public long GeoreferencingId { get; set; }

        public long PropertyForwarderId { get; set; }

    }
}
