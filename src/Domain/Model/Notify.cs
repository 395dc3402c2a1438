/*
 * Plain data holder for a notification of an AlertEnum type tied to a property, with event and
 * creation dates.
 */
using CloudantService.Domain.Enum;
using System;

namespace CloudantService.Domain.Model
{
    public class Notify
    {
        public long Id { get; set; }

        public AlertEnum Type { get; set; }

        public long PropertyId { get; set; }

        public DateTime Date { get; set; }

        public DateTime CreationDate { get; set; }
    }
}
