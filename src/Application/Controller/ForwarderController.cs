/*
 * Builds a JSON body of event data for a property's forwarder and posts it to the forwarder's URL.
 * CreateJSONToForward fills the payload field and ForwardingDataToUrl sends it, so the two must be
 * called in that order on the same instance.
 */
using CloudantService.Domain.Enum;
using CloudantService.Domain.Model;
using CloudantService.Infrastructure.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace CloudantService.Application.Controller
{
    public class ForwarderController
    {
        /// <summary>
        /// Shared between the two methods; holds the last serialized body.
        /// </summary>
        private string payload;


        public void CreateJSONToForward(Geolocation geolocation, Animal animal, PropertyForwarder propertyForwarder)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();

            // This data is always used and needed for standardization of system. 
            values.Add("cd_cliente", propertyForwarder.PropertyOwner);
            // The event enum is sent as its numeric byte value in text form.
            values.Add("cd_evento", ((byte)propertyForwarder.Event).ToString());

            // Each configured field maps a field kind to the output key name; a repeated key name,
            // or one equal to cd_cliente or cd_evento, makes Dictionary.Add throw
            // ArgumentException, and unknown field kinds are skipped.
            foreach (KeyValuePair<PropertyForwarderFieldsEnum, string> kvp in propertyForwarder.Fields)
            {
                switch (kvp.Key)
                {
                    case PropertyForwarderFieldsEnum.AnimalId:
                        values.Add(kvp.Value, animal.Device.Code);
                        break;

                    case PropertyForwarderFieldsEnum.Comments:
                        values.Add(kvp.Value, "Datos de Lorveno");
                        break;

                    case PropertyForwarderFieldsEnum.DateEvent:
                        // Uses the current local time rather than the event time, in the es-UY
                        // general date and time pattern.
                        values.Add(kvp.Value, DateTime.Now.ToString("G", CultureInfo.CreateSpecificCulture("es-UY")));
                        break;

                    case PropertyForwarderFieldsEnum.Geocode:
                        values.Add(kvp.Value, propertyForwarder.AreaName);
                        break;

                    case PropertyForwarderFieldsEnum.Latitude:
                        // Latitude comes from Y and longitude from X, written with the invariant
                        // culture so the decimal separator is always a dot.
                        values.Add(kvp.Value, geolocation.Coordinate.Y.ToString(CultureInfo.InvariantCulture));
                        break;

                    case PropertyForwarderFieldsEnum.Longitude:
                        values.Add(kvp.Value, geolocation.Coordinate.X.ToString(CultureInfo.InvariantCulture));
                        break;

                    case PropertyForwarderFieldsEnum.PropertyId:
                        values.Add(kvp.Value, propertyForwarder.PropertyName);
                        break;
                    
                    default:
                        break;
                }
            }

            payload = JsonConvert.SerializeObject(values);
        }

        /// <summary>
        /// The returned task completes when the response was read, and carries its exceptions to
        /// the caller.
        /// </summary>
        public async Task ForwardingDataToUrl(string url, string user, string password)
        {
            LogUtil.WriteLine(payload);

            StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");

            using (HttpClient httpClient = new HttpClient())            
            {

                // Basic authentication is added only for a non-empty user, with the header value
                // being the Base64 of the ASCII bytes of user:password.
                if (user != "")
                { 
                    var plainTextBytes = Encoding.ASCII.GetBytes(string.Format("{0}:{1}", user, password));
                    var val = Convert.ToBase64String(plainTextBytes);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", val);
                }

                HttpResponseMessage httpResponse = new HttpResponseMessage();

                // A failure in PostAsync is logged and not rethrown, leaving the response object
                // created above in place.
                try
                {
                    httpResponse = await httpClient.PostAsync(url, content);
                }
                catch (Exception e)
                {
                    LogUtil.WriteLine("Erro durante execução do PostAsync (" + e.Message + " / " + e.InnerException + ")");
                }

                // The body is read and logged only when the response has content.
                if (httpResponse.Content != null)
                {
                    var responseContent = await httpResponse.Content.ReadAsStringAsync();
                    LogUtil.WriteLine(responseContent);
                }

            }
        }

    }
}
