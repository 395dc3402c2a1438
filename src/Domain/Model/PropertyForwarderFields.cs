/*
 * Groups a geocode, animal and property ids and a URL with a map from PropertyForwarderFieldsEnum
 * keys to string values.
 */
using CloudantService.Domain.Enum;
using System.Collections.Generic;

namespace CloudantService.Domain.Model
{
    public class PropertyForwarderFields
    {
        public long Geocode { get; set; }

        public long AnimalId { get; set; }

        public long PropertyId { get; set; }

        public string Url { get; set; }

        public Dictionary<PropertyForwarderFieldsEnum, string> Fields { get; set; }
    }
}
