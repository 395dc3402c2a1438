/*
 * Plain data holder for a property's forwarding settings: a target URL with user and password, the
 * EventEnum that applies, property and area names, and a map from named fields to values.
 */
using CloudantService.Domain.Enum;
using System.Collections.Generic;

namespace CloudantService.Domain.Model
{
    public class PropertyForwarder
    {
        public long Id { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string Url { get; set; }

        public EventEnum Event { get; set; }

        public string PropertyOwner { get; set; }

        public string PropertyName { get; set; }

        public string AreaName { get; set; }

        public Dictionary<PropertyForwarderFieldsEnum, string> Fields { get; set; }
    }
}
