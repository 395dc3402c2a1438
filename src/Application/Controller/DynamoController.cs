/*
 * Runs a polling worker that reads the documents returned by GetAllDocs from DynamoDB, turns each
 * into a Geolocation and records the ones tied to a registered animal under a trajectory keyed by
 * device, animal and date. ExecuteService loops forever: fetch, parse and unify, then for each
 * position find the animal, shift the event time to the property's UTC offset, pick or create the
 * trajectory, and either store the point with its alerts or queue its raw JSON for marking as
 * read. Storing goes through IncludingDataAndAlertsInDatabase, which feeds the fallen-device
 * window, builds event types in CreateAlertsAndEvents and forwards them when the property has a
 * forwarder. RemoveService is a separate single pass that issues a delete for each valid document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.DynamoDBv2.DocumentModel;
using CloudantService.Domain.Enum;
using CloudantService.Domain.Model;
using CloudantService.Domain.Repository;
using CloudantService.Infrastructure.Util;
using Newtonsoft.Json.Linq;

namespace CloudantService.Application.Controller
{
    /// <summary>
    /// Repositories and controllers are fields so the private helpers below can share the instances
    /// that ExecuteService or RemoveService assign.
    /// </summary>
    public class DynamoController
    {
        /// <summary>
        /// Recreated at the start of each cycle and also used by UpdateJsonWithReadedAttribute and
        /// RemoveJson, so those helpers only work after ExecuteService or RemoveService has
        /// assigned it.
        /// </summary>
        private DynamoRepository dynamoRepository;
        /// <summary>
        /// Assigned per cycle in ExecuteService and used by IncludingDataAndAlertsInDatabase to
        /// store positions; CreateAlertsAndEvents declares its own local instance with the same
        /// name instead.
        /// </summary>
        private GeolocationRepository geolocationRepository;
        private AnimalRepository animalRepository;
        private TrajectoryRepository trajectoryRepository;
        /// <summary>
        /// Created once before the polling loop, so its per-device accelerometer window carries
        /// over from one cycle to the next.
        /// </summary>
        private FallenDeviceController fallenDeviceController;
        private TrajectoryController trajectoryController;
        /// <summary>
        /// Used by CreateAlertsAndEvents to persist the fallen flag; created once in
        /// ExecuteService.
        /// </summary>
        private DeviceRepository deviceRepository;

        /// <summary>
        /// Never returns: each pass fetches, parses, unifies and processes all positions, waits 30
        /// seconds, marks already known positions as read and then sleeps 5 minutes before the next
        /// pass.
        /// </summary>
        public void ExecuteService()
        {
            ICollection<Geolocation> geolocations = new List<Geolocation>();
            List<Document> docs;
            string json;
            TagFuncions.ExtractJson JsonTag;
            JObject itemInfo;
            ICollection<string> jsonsListToReadedAtt;
            Geolocation geolocation;
            // Declared outside the while loop, so the last trajectory used stays cached across
            // positions and across polling cycles, and is reused whenever a later position matches
            // its animal, device and date.
            Trajectory trajectory = null;
            Animal animal;
            int index;
            int size;

            trajectoryController = new TrajectoryController();
            fallenDeviceController = new FallenDeviceController();
            deviceRepository = new DeviceRepository();

            while (true)
            {
                Console.WriteLine();

                LogUtil.WriteLine("Iniciando Sistema...");
                Console.WriteLine();

                dynamoRepository = new DynamoRepository();
                JsonTag = new TagFuncions.ExtractJson();
                // A fresh list each cycle so positions from the previous pass are not processed
                // again.
                geolocations = new List<Geolocation>();

                LogUtil.WriteLine("Buscando arquivos no DynamoDB...");
                docs = dynamoRepository.GetAllDocs();
                LogUtil.WriteLine("Qnde Docs: " + docs.Count);

                foreach(Document doc in docs)
                {
                    // The document is serialized back to JSON text and validated first, so a
                    // malformed item is logged and skipped instead of throwing from JObject.Parse.
                    json = doc.ToJsonPretty();

                    if(JsonUtil.IsValidJson(json) == false)
                    {
                        LogUtil.WriteLine("Json com formato invalido.");
                        Console.WriteLine();
                        continue;
                    }

                    // The parsed JSON and the document's last attribute value go to
                    // CreateGeolocationFromJsonDynamo; a null result means the item gave no usable
                    // position and it is simply not added.
                    itemInfo = JObject.Parse(json);
                    // O Id no DynamoDB sempre sera o DevEUI do dispositivo. 
                    geolocation = JsonTag.CreateGeolocationFromJsonDynamo(itemInfo, doc.Values.Last().AsString());
                    itemInfo = null;

                    if(geolocation != null)
                    {
                        geolocations.Add(geolocation);
                    }
                }

                LogUtil.WriteLine("Qnde Docs Reduzidos: " + geolocations.Count);

                // The list returned here replaces the parsed one and is what gets processed; each
                // entry's Jsons holds the raw item JSON later used to mark the items as read.
                geolocations = JsonTag.UnifyGeolocationList(geolocations);

                LogUtil.WriteLine("Qnde Total de Docs Reduzidos Apos Unificacao: " + geolocations.Count);

                // Collects the raw JSON of positions found already stored, so they are marked as
                // read in one batch after the loop instead of being stored again.
                jsonsListToReadedAtt = new List<string>();

                Console.WriteLine();
                Console.WriteLine();
                LogUtil.WriteLine("Iniciando armazenamento dos dados...");
                Console.WriteLine();

                animalRepository = new AnimalRepository();
                trajectoryRepository = new TrajectoryRepository();
                geolocationRepository = new GeolocationRepository();
                trajectoryController = new TrajectoryController();

                size = geolocations.Count;
                for(index = 0; index < size; index++)
                {
                    // Array produzido de acordo com a sua ordem de chegada. 
                    geolocation = geolocations.ElementAt(index);

                    LogUtil.WriteLine("Processing GeoLocation: " + (index + 1) + " of " + size + ": " + geolocation.DeviceFlag);
                    // Positions without a coordinate cannot be checked against trajectories or
                    // areas, so they are logged and skipped; nothing is stored or queued for them.
                    if (geolocation.Coordinate == null)
                    {
                        LogUtil.WriteLine(
                            "Skipping GeoLocation without coordinates: index=" + (index + 1) 
                            + ", EUI: " + geolocation.DeviceEUI 
                            + ", Flag: " + geolocation.DeviceFlag 
                            + ", DateEvent: " + geolocation.DateTimeEvent.Value 
                            + ", DateLoriot: " + geolocation.DateTimeLoriot.Value
                        );
                        continue;
                    }

                    // The try covers a single position, so an exception is logged with its index
                    // and the loop moves on to the next position.
                    try
                    {
                        // Busca animal localizado nas propriedades relacionadas ao cliente através do proprietário. Um mesmo 
                        // proprietário pode ter mais que uma estância (propriedade rural), e um mesmo dispositivo só po ser 
                        // colar do animal em uma propriedade rural. 
                        animal = animalRepository.VerifyExistAnimalWithDevice(geolocation.DeviceEUI);

                        // An unregistered device is only logged; an animal with Id 0 or below
                        // falls through with no action at all.
                        if(animal == null)
                        {
                            LogUtil.WriteLine("Animal com dispositivo " + geolocation.DeviceEUI + " nao cadastrado!");
                        }
                        else if (animal.Id > 0)
                        {
                            // The event time is shifted to the property's UTC offset before the
                            // trajectory lookup and the duplicate check, so both use
                            // property-local time, and the converted value is what the geolocation
                            // carries into Create.
                            geolocation.DateTimeEvent = DateUtil.convertToTimezone(geolocation.DateTimeEvent.Value, animal.Property.offsetUTC);
                            // This new object only carries the chosen trajectory Id into the
                            // duplicate check and into storage.
                            geolocation.Trajectory = new Trajectory();

                            // Three cases follow: no cached trajectory yet, a cached one matching
                            // this animal, device and date, or a mismatch that forces a fresh
                            // lookup whose result replaces the cache.
                            if (trajectory == null)
                            {
                                LogUtil.WriteLine("Looking for Trajecotry: " + geolocation.DateTimeEvent);
                                // Lookup is by device EUI, animal Id and the converted event date;
                                // when none is found a trajectory is built from this animal and
                                // position and saved, and the saved instance, which holds the Id,
                                // replaces the unsaved one.
                                trajectory = trajectoryRepository.GetTrajectoryByDeviceAndAnimalIdAndDate(geolocation.DeviceEUI, animal.Id, geolocation.DateTimeEvent.Value);

                                // Variavel sempre um objeto, pois caso nao exista trajetoria, sera criado uma. 
                                if (trajectory == null)
                                {
                                    LogUtil.WriteLine("No existing trajectory for animal with ID: " + animal.Id);
                                    trajectory = trajectoryController.CreateTrajectory(animal, geolocation);
                                    trajectory = trajectoryRepository.Create(trajectory);
                                }

                                geolocation.Trajectory.Id = trajectory.Id;

                                // Duplicate check on trajectory Id, event time and coordinate: a
                                // new point is stored with its alerts, while an existing one only
                                // has its raw JSON queued so its source items are still marked as
                                // read.
                                LogUtil.WriteLine("Trajectory ID: " + trajectory.Id);

                                // Caso a geolocalizazao nao exista em trajetorias, seguir fluxo com a inclusao da geolocation
                                // e seus alertas respectivos. 
                                if (geolocationRepository.VerifyExistGeolocationInTrajectory(geolocation.Trajectory.Id, geolocation.DateTimeEvent.Value, geolocation.Coordinate) == false)
                                {
                                    LogUtil.WriteLine("Including data and alerts in DB");
                                    IncludingDataAndAlertsInDatabase(geolocation, animal);
                                }
                                else
                                {
                                    LogUtil.WriteLine("Copying JSONS across");

                                    foreach (string json1 in geolocation.Jsons)
                                    {
                                        jsonsListToReadedAtt.Add(json1);
                                    }
                                }

                                LogUtil.WriteLine("Done with this geolocation: " + geolocation.Id);
                            }
                            else if (trajectory.Animal.Id == animal.Id && trajectory.Device.Code == geolocation.DeviceEUI
                                && DateUtil.VerifyIfDatesAreEqual((DateTime)trajectory.DateTrajectory, (DateTime)geolocation.DateTimeEvent))
                            {
                                // Inicio da logica apartir da primeira trajetoria processada. Verifica se o dispositivo e o animal sao os mesmos que a 
                                // geolocation. O dispositivo pode ser o mesmo mas foi to animal1 para animal2, para gerar trajeto diferente. Ou seja, para
                                // balizar a trajetoria de um dispositivo, temos que usar os 2 fatores juntos. 
                                // Verificando se a data do trajeto e do evento estao dentro do mes:ano da trajetoria atual. 
                                geolocation.Trajectory.Id = trajectory.Id;

                                // Same duplicate handling as the first case, but against the
                                // cached trajectory, so no trajectory lookup is made while
                                // consecutive positions share animal, device and date.
                                if (geolocationRepository.VerifyExistGeolocationInTrajectory(geolocation.Trajectory.Id, geolocation.DateTimeEvent.Value, geolocation.Coordinate) == false)
                                {
                                    IncludingDataAndAlertsInDatabase(geolocation, animal);
                                }
                                else
                                {
                                    foreach (string json1 in geolocation.Jsons)
                                    {
                                        jsonsListToReadedAtt.Add(json1);
                                    }
                                }
                            }
                            else
                            {
                                // Caso a geolocation seja de um dispositivo que trocou de animal ou a data esta fora da trajetoria atual. 
                                trajectory = trajectoryRepository.GetTrajectoryByDeviceAndAnimalIdAndDate(geolocation.DeviceEUI, animal.Id, geolocation.DateTimeEvent.Value);

                                // Variavel sempre um objeto, pois caso nao exista trajetoria, sera criado uma. 
                                if (trajectory == null)
                                {
                                    trajectory = trajectoryController.CreateTrajectory(animal, geolocation);
                                    trajectory = trajectoryRepository.Create(trajectory);
                                }

                                // Whether found or created here, this trajectory becomes the
                                // cached one for the positions that follow.
                                geolocation.Trajectory.Id = trajectory.Id;

                                // Caso a geolocalizazao nao exista em trajetorias, seguir fluxo com a inclusao da geolocation
                                // e seus alertas respectivos. 
                                if (geolocationRepository.VerifyExistGeolocationInTrajectory(geolocation.Trajectory.Id, geolocation.DateTimeEvent.Value, geolocation.Coordinate) == false)
                                {
                                    IncludingDataAndAlertsInDatabase(geolocation, animal);
                                }
                                else
                                {
                                    foreach (string json1 in geolocation.Jsons)
                                    {
                                        jsonsListToReadedAtt.Add(json1);
                                    }
                                }
                            }
                        }

                        LogUtil.WriteLine("Index: " + index + " Size: " + size);
                        Console.WriteLine();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.WriteLine("Error processing geo at index " + index + " with ID: " + geolocation.Id + ", ERROR: " + ex);
                    }
                }

                System.Threading.Thread.Sleep(30000);

                Console.WriteLine();
                LogUtil.WriteLine("Finalizando armazenamento dos dados... ");
                Console.WriteLine();

                // Atualizar os jsons dos dados jà armazenados, para nao replicar em caso de nova execução do worker. 
                UpdateJsonListWithReadedAttribute(jsonsListToReadedAtt);

                LogUtil.WriteLine("Finalizando Sistema...");
                Console.WriteLine();
                // Five-minute pause between polling cycles; the loop then starts over with a new
                // fetch.
                System.Threading.Thread.Sleep(300000);
            }
        }

        /// <summary>
        /// Marks one source item as read using its EUI and ts fields as the key; if either field is
        /// missing the JObject indexer returns null and ToString throws.
        /// </summary>
        private void UpdateJsonWithReadedAttribute(string json)
        {
            JObject jsonInfo = JObject.Parse(json);
            dynamoRepository.UpdateDocumentInDatabase(jsonInfo["EUI"].ToString(), jsonInfo["ts"].ToString());
        }

        /// <summary>
        /// Deletes the item keyed by the EUI and ts fields of the given JSON; called only from
        /// RemoveService.
        /// </summary>
        private void RemoveJson(string json)
        {
            JObject jsonInfo = JObject.Parse(json);
            dynamoRepository.DeleteItemDocumentInDatabase(jsonInfo["EUI"].ToString(), jsonInfo["ts"].ToString());
        }

        /// <summary>
        /// Order matters: the geolocation is created first, then its accelerometer reading is
        /// pushed into the fallen-device window so the fall and movement checks in
        /// CreateAlertsAndEvents already include it, and the source items are marked read only
        /// after the alerts were created.
        /// </summary>
        private void IncludingDataAndAlertsInDatabase(Geolocation geolocation, Animal animal)
        {
            AreaRepository areaRepository = new AreaRepository();

            // Armazenando Geolocation em DB... 
            LogUtil.WriteLine("Iniciar armazenamento de geolocation... ");
            geolocation = geolocationRepository.Create(geolocation);

            fallenDeviceController.InsertGeolocation(geolocation);

            List<EventEnum> eventsTypesList = CreateAlertsAndEvents(geolocation, animal);

            // Após armazenamento, arquivo ja lido atualizar json,
            foreach (string json in geolocation.Jsons)
            {
                UpdateJsonWithReadedAttribute(json);
            }

            // Realizar encaminhamento de dados em caso de propriedade possuir encaminhamento cadastrado e ativo... 
            if (animal.Property.PropertyForwarderId > 0)
            {
                // Runs only for properties with a forwarder id above zero; the area name comes
                // from the animal's lot and falls back to a fixed text when the lot has no area.
                PropertyForwarderRepository propertyForwarderRepository = new PropertyForwarderRepository();
                PropertyForwarder propertyForwarder = propertyForwarderRepository.GetById(animal.Property.PropertyForwarderId);

                Area area = areaRepository.GetByLotId(animal.LotId);

                if (area != null)
                {
                    propertyForwarder.AreaName = area.Name;
                }
                else
                {
                    propertyForwarder.AreaName = "Área no asignada";
                }

                // Caso a propriedade nao tenha configurado os campos para o envio, nao e realizado o envio. 
                if (propertyForwarder.Fields != null && propertyForwarder.Fields.Count > 0)
                {
                    // One post per event type: DataTransmission is always first in the list, so a
                    // configured forwarder gets at least one call per stored position plus one for
                    // each alert event.
                    foreach (EventEnum eventEnum in eventsTypesList)
                    {
                        // Propriedade reutilizada, pois o acesso ao objeto e possivel dentro da lista de forwarder, nao sendo postavel a 
                        // mesma nao realizando modificacao no objeto em si. 
                        propertyForwarder.Event = eventEnum;
                        // ForwardingData blocks until the HTTP call finishes, so forwarding time
                        // adds directly to each position's processing.
                        ForwardingData(geolocation, animal, propertyForwarder);
                    }
                }
                else
                {
                    Console.WriteLine();
                    LogUtil.WriteLine("A propriedade não conta com o registro de campos para a formação do JSON de evento... ");
                    Console.WriteLine();
                }
            }
        }

        // Retorna lista porque um animal pode gerar varios alertas ao mesmo tempo. 
        private List<EventEnum> CreateAlertsAndEvents(Geolocation geolocation, Animal animal)
        {
            // Builds the event list for forwarding while creating alerts and e-mails as side
            // effects; each check is gated by its flag in the device's DeviceAlertPermissions.
            NotifyController notifyController = new NotifyController();
            AreaRepository areaRepository = new AreaRepository();
            GeolocationRepository geolocationRepository = new GeolocationRepository();

            // Starts as DataTransmission and is only replaced by a battery band, so comparing it
            // with DataTransmission below tells whether a battery event applies.
            EventEnum updateDataEventType = EventEnum.DataTransmission;

            List<EventEnum> listEventType = new List<EventEnum>();
            listEventType.Add(updateDataEventType);

            // Read through animal.Device, so this and the later checks expect the animal to come
            // with its device, alert permissions, device model and property loaded.
            DeviceAlertPermissions deviceAlertPermissions = animal.Device.DeviceAlertPermissions;

            // Verifying if is necessary to use this alert
            if (deviceAlertPermissions.BatteryAlert == true)
            {
                // Battery 15% 
                if (geolocation.BatteryPercentage >= 10 && geolocation.BatteryPercentage < 15)
                {
                    updateDataEventType = EventEnum.Battery15Percent;
                }
                // Battery 10% 
                else if (geolocation.BatteryPercentage >= 5 && geolocation.BatteryPercentage < 10)
                {
                    updateDataEventType = EventEnum.Battery10Percent;
                }
                // Battery 5% 
                else if (geolocation.BatteryPercentage < 5)
                {
                    updateDataEventType = EventEnum.Battery5Percent;
                }
            }

            // Caso necessite de alerta de bateria... 
            if (updateDataEventType != EventEnum.DataTransmission)
            {
                // Battery bands: below 5 gives Battery5Percent, from 5 up to below 10
                // Battery10Percent, from 10 up to below 15 Battery15Percent, and 15 or more adds
                // no battery event; a reading of 12 yields DataTransmission followed by
                // Battery15Percent.
                listEventType.Add(updateDataEventType);
            }

            // Verifying if is necessary to use this alert
            if (deviceAlertPermissions.BatteryAlert == true)
            {
                // The alert uses a wider threshold than the event bands: any reading at or below
                // 30 alerts, so a battery of 25 raises an alert and e-mail but adds no battery
                // event to the list.
                if (geolocation.BatteryPercentage <= 30)
                {
                    LogUtil.WriteLine("Device Battery Low detected, ID = " + animal.Device.Id);

                    notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, null, AlertDeviceEnum.Battery);
                    notifyController.CreateBatteryEmail(geolocation, animal);
                }
            }

            // Needs a lot with an existing, georeferenced area; the device model's GPSAccuracy is
            // passed to the inside test.
            if (deviceAlertPermissions.AnimalOutAreaAlert == true && animal.LotId > 0)
            {
                // Get Area vinculada ao animal dentro da propriedade. 
                Area area = areaRepository.GetByLotId(animal.LotId);

                // Verifying if the animal went out of area
                if (area != null && area.Id > 0 && area.GeoreferencingId > 0 && areaRepository.VerifyPointInsideArea(geolocation.Coordinate, area.GeoreferencingId, animal.Device.DeviceModel.GPSAccuracy) == false)
                {
                    LogUtil.WriteLine("Device Out Of Area detected, ID = " + animal.Device.Id);
                    listEventType.Add(EventEnum.AnimalOutArea);

                    notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, area.Id, AlertDeviceEnum.AnimalOutArea);
                    notifyController.CreateAnimalOutAreaEmail(geolocation, animal, area.Name);
                }
            }

            // The property test is skipped unless the property's georeferencing has at least three
            // vertices, the minimum for a polygon.
            if (deviceAlertPermissions.AnimalOutPropertyAlert == true)
            {
                // Verifying if the property has a valid georreferencing value
                if (areaRepository.CountNumberOfVertices(animal.Property.GeoreferencingId) >= 3)
                {
                    // Verifying if the animal went out of the property
                    if (areaRepository.VerifyPointInsideArea(geolocation.Coordinate, animal.Property.GeoreferencingId, animal.Device.DeviceModel.GPSAccuracy) == false)
                    {
                        LogUtil.WriteLine("Device Out Of Property detected, ID = " + animal.Device.Id);

                        listEventType.Add(EventEnum.AnimalOutProperty);
                        notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, null, AlertDeviceEnum.AnimalOutProperty);
                        notifyController.CreateAnimalOutPropertyEmail(geolocation, animal);
                    }
                }
            }

            // A frame counter of exactly 0 is taken as a device restart.
            if (deviceAlertPermissions.DeviceResetAlert == true)
            {
                // Verifying whether or not the device restarted
                if (geolocation.FrameCounter == 0)
                {
                    LogUtil.WriteLine("Device Reset detected, ID = " + animal.Device.Id);

                    listEventType.Add(EventEnum.DeviceRestart);

                    notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, null, AlertDeviceEnum.DeviceReset);
                    notifyController.CreateDeviceEmail(geolocation, animal, AlertDeviceEnum.DeviceReset);
                }
            }

            // Set when a fall is flagged so the return-to-active check cannot fire in the same
            // call; both checks read animal.Device.Fallen as it was loaded, not the value just
            // written by UpdateFallen.
            bool sentAlert = false;
            // Verifying if is necessary to use this alert
            if (deviceAlertPermissions.FallenDeviceAlert == true)
            {
                // A fall is reported only for a device not already flagged and only once IsFallen
                // has a full window; the flag is then persisted so later positions take the
                // return-to-active path.
                if (animal.Device.Fallen == false && fallenDeviceController.IsFallen(geolocation.DeviceEUI))
                {
                    LogUtil.WriteLine("Device Fallen detected, ID = " + animal.Device.Id);

                    listEventType.Add(EventEnum.DeviceFell);

                    notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, null, AlertDeviceEnum.FallenDevice);
                    notifyController.CreateDeviceEmail(geolocation, animal, AlertDeviceEnum.FallenDevice);

                    // Flag device fallen
                    LogUtil.WriteLine("Flagging device as fallen, ID = " + animal.Device.Id);
                    deviceRepository.UpdateFallen(animal.Device.Id, true);
                    sentAlert = true;
                }
            }

            if (sentAlert == false && deviceAlertPermissions.ReturnToActiveAlert == true)
            {
                // A flagged device returns to active as soon as IsMoving finds one large jump in
                // its window, and the flag is cleared.
                if (animal.Device.Fallen == true && fallenDeviceController.IsMoving(geolocation.DeviceEUI))
                {
                    LogUtil.WriteLine("Device Return To Active detected, ID = " + animal.Device.Id);

                    listEventType.Add(EventEnum.DeviceRestoreService);

                    notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, null, AlertDeviceEnum.ReturnToActive);
                    notifyController.CreateDeviceEmail(geolocation, animal, AlertDeviceEnum.ReturnToActive);

                    deviceRepository.UpdateFallen(animal.Device.Id, false);
                }
            }

            if (deviceAlertPermissions.AnomalyOnDeviceAlert == true)
            {
                // Checks the data returned by GetLastTwoData for the device; this check creates an
                // alert and e-mail but adds no event type, so nothing is forwarded for it.
                if (AlertUtil.HasAnomalyBetweenData(geolocationRepository.GetLastTwoData(animal.Device.Id)))
                {
                    LogUtil.WriteLine("Device Anomaly detected, ID = " + animal.Device.Id);

                    notifyController.CreateAlert(geolocation, animal.Device.Id, animal.Property, null, AlertDeviceEnum.AnomalyOnDevice);
                    notifyController.CreateDeviceEmail(geolocation, animal, AlertDeviceEnum.AnomalyOnDevice);
                }
            }

            return listEventType;
        }

        private void ForwardingData(Geolocation geolocation, Animal animal, PropertyForwarder propertyForwarder)
        {
            // CreateJSONToForward must run first because it stores the payload that
            // ForwardingDataToUrl posts; Wait blocks the thread, and an exception from the task
            // surfaces wrapped in an AggregateException and reaches the per-position handler in
            // ExecuteService.
            ForwarderController forwarderController = new ForwarderController();
            forwarderController.CreateJSONToForward(geolocation, animal, propertyForwarder);
            forwarderController.ForwardingDataToUrl(propertyForwarder.Url, propertyForwarder.User, propertyForwarder.Password).Wait();
        }

        /// <summary>
        /// Marks each queued item as read one at a time; this runs outside the per-position try, so
        /// an exception from any item propagates out of ExecuteService.
        /// </summary>
        private void UpdateJsonListWithReadedAttribute(ICollection<string> listJsons)
        {
            Console.WriteLine();
            LogUtil.WriteLine("Iniciando atualizacao dos arquivos lidos... (new)");
            Console.WriteLine();

            int size = listJsons.Count;
            int index;

            LogUtil.WriteLine("Qnde Jsons a ser atualizados: " + size);
            for (index = 0; index < size; index++)
            {
                UpdateJsonWithReadedAttribute(listJsons.ElementAt(index));
                LogUtil.WriteLine("Index: " + index + " Size: " + size);
                Console.WriteLine();
            }

            Console.WriteLine();
            LogUtil.WriteLine("Finalizando atualizacao dos arquivos lidos...");
            Console.WriteLine();
        }

        /// <summary>
        /// One-shot cleanup: for each valid document it reads payload.state.reported, writes the
        /// document's last attribute value into ts, and deletes by the EUI in reported plus that
        /// ts, so that path and the EUI field must be present or the call throws.
        /// </summary>
        public void RemoveService()
        {
            List<Document> docs;
            string json;
            JObject jsonInfo;

            Console.WriteLine();
            Console.WriteLine();

            LogUtil.WriteLine("Iniciando Sistema...");
            Console.WriteLine();

            dynamoRepository = new DynamoRepository();

            docs = dynamoRepository.GetAllDocs();
            LogUtil.WriteLine("Qnde Docs: " + docs.Count);

            foreach (Document doc in docs)
            {
                json = doc.ToJsonPretty();

                if (JsonUtil.IsValidJson(json) == false)
                {
                    LogUtil.WriteLine("Json com formato invalido.");
                    continue;
                }

                jsonInfo = JObject.Parse(json);

                JObject jsonvalues = (JObject)jsonInfo["payload"]["state"]["reported"];
                jsonvalues["ts"] = doc.Values.Last().AsString();

                RemoveJson(jsonvalues.ToString());
            }

            Console.WriteLine();
            Console.WriteLine();

            LogUtil.WriteLine("Finalizar Sistema...");
            Console.WriteLine();
        }
    }
}
