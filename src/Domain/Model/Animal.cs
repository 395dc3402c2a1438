/*
 * Plain data holder for an animal, linking it to its Device and Property objects and to a lot by
 * id, with its gender held as a TextsEnum value.
 */
using CloudantService.Domain.Enum;

namespace CloudantService.Domain.Model
{
    public class Animal
    {
        public long Id { get; set; }

        public Device Device { get; set; }

        public long LotId { get; set; }

        public Property Property { get; set; }

        public string Code { get; set; }

        public TextsEnum Gender { get; set; }

        public string SubSpecie { get; set; }

        public string Nickname { get; set; }
    }
}
