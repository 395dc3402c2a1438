-- Schema of the collar-uplink service: every table and function that its SQL names.

CREATE TABLE public."Georeferencing" (
    "Id" bigserial PRIMARY KEY,
    "Polygon" polygon NOT NULL
);

CREATE TABLE public."PropertyForwarder" (
    "Id" bigserial PRIMARY KEY,
    "Url" text NOT NULL,
    "User" text,
    "Password" text
);

CREATE TABLE public."PropertyForwarderFields" (
    "Id" bigserial PRIMARY KEY,
    "PropertyForwarderId" bigint NOT NULL REFERENCES public."PropertyForwarder" ("Id"),
    "LorvenoName" text NOT NULL,
    "ClientName" text NOT NULL,
    "OrderJSON" integer
);

CREATE TABLE public."Property" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "OwnerName" text,
    "Timezone" text,
    "OffsetUTC" smallint NOT NULL DEFAULT 0,
    "GeoreferencingId" bigint REFERENCES public."Georeferencing" ("Id"),
    "PropertyForwarderId" bigint REFERENCES public."PropertyForwarder" ("Id")
);

CREATE TABLE public."Area" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "GeoreferencingId" bigint REFERENCES public."Georeferencing" ("Id")
);

CREATE TABLE public."Lot" (
    "Id" bigserial PRIMARY KEY,
    "AreaId" bigint REFERENCES public."Area" ("Id")
);

CREATE TABLE public."DeviceModel" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "GPSAccuracy" double precision NOT NULL DEFAULT 0
);

CREATE TABLE public."Device" (
    "Id" bigserial PRIMARY KEY,
    "Code" text NOT NULL,
    "DeviceModelId" bigint REFERENCES public."DeviceModel" ("Id"),
    "Fallen" boolean NOT NULL DEFAULT false,
    "BatteryAlert" boolean NOT NULL DEFAULT false,
    "AnimalOutAreaAlert" boolean NOT NULL DEFAULT false,
    "AnimalOutPropertyAlert" boolean NOT NULL DEFAULT false,
    "AnomalyOnDeviceAlert" boolean NOT NULL DEFAULT false,
    "DeviceResetAlert" boolean NOT NULL DEFAULT false,
    "FallenDeviceAlert" boolean NOT NULL DEFAULT false,
    "ReturnToActiveAlert" boolean NOT NULL DEFAULT false
);

-- "Gender" holds a TextsEnum key, such as 'Male' or 'Female'.
CREATE TABLE public."Animal" (
    "Id" bigserial PRIMARY KEY,
    "Code" text,
    "Nickname" text,
    "SubSpecie" text,
    "Gender" text,
    "PropertyId" bigint REFERENCES public."Property" ("Id"),
    "LotId" bigint REFERENCES public."Lot" ("Id"),
    "DeviceId" bigint REFERENCES public."Device" ("Id")
);

-- "DateTrajectory" is the property's local day of the readings.
CREATE TABLE public."Trajectory" (
    "Id" bigserial PRIMARY KEY,
    "DateTrajectory" timestamp NOT NULL,
    "AnimalId" bigint REFERENCES public."Animal" ("Id"),
    "PropertyId" bigint REFERENCES public."Property" ("Id"),
    "DeviceId" bigint REFERENCES public."Device" ("Id"),
    "DeviceCode" text,
    "Active" boolean NOT NULL DEFAULT true
);

-- TrajectoryRepository.Create writes only "DeviceId"; the lookup by device code reads "DeviceCode".
CREATE FUNCTION public.set_trajectory_device_code() RETURNS trigger AS $$
BEGIN
    NEW."DeviceCode" := (SELECT d."Code" FROM public."Device" d WHERE d."Id" = NEW."DeviceId");
    RETURN NEW;
END;
$$ LANGUAGE plpgsql;

CREATE TRIGGER trajectory_device_code BEFORE INSERT ON public."Trajectory"
    FOR EACH ROW EXECUTE FUNCTION public.set_trajectory_device_code();

CREATE TABLE public."Geolocation" (
    "Id" bigserial PRIMARY KEY,
    "TrajectoryId" bigint NOT NULL REFERENCES public."Trajectory" ("Id"),
    "DateTimeEvent" timestamp,
    "DateTimeLoriot" timestamptz,
    "FrameCounter" integer NOT NULL,
    "DeviceFlag" text,
    "GpsNewFlag" integer NOT NULL DEFAULT 0,
    "Coordinate" point NOT NULL,
    "AccelAxisX" integer,
    "AccelAxisY" integer,
    "AccelAxisZ" integer,
    "BatteryTension" double precision,
    "BatteryPercentage" double precision
);

CREATE TABLE public."User" (
    "Id" bigserial PRIMARY KEY,
    "Name" text NOT NULL,
    "Email" text NOT NULL,
    "DefaultLanguage" text NOT NULL DEFAULT 'en',
    "Active" boolean NOT NULL DEFAULT true,
    "AcceptanceTerms" boolean NOT NULL DEFAULT false,
    "ViewNotifies" boolean NOT NULL DEFAULT false,
    "ReceiveEmailNotifies" boolean NOT NULL DEFAULT false
);

CREATE TABLE public."UserProperty" (
    "UserId" bigint NOT NULL REFERENCES public."User" ("Id"),
    "PropertyId" bigint NOT NULL REFERENCES public."Property" ("Id"),
    PRIMARY KEY ("UserId", "PropertyId")
);

CREATE TABLE public."Notify" (
    "Id" bigserial PRIMARY KEY,
    "Type" smallint NOT NULL,
    "PropertyId" bigint REFERENCES public."Property" ("Id"),
    "Active" boolean NOT NULL DEFAULT true,
    "Date" timestamp,
    "CreationDate" timestamp,
    "UserId" bigint REFERENCES public."User" ("Id"),
    "Read" boolean NOT NULL DEFAULT false
);

CREATE TABLE public."NotifyDevice" (
    "Id" bigserial PRIMARY KEY,
    "Type" smallint NOT NULL,
    "NotifyId" bigint NOT NULL REFERENCES public."Notify" ("Id") ON DELETE CASCADE,
    "DeviceId" bigint REFERENCES public."Device" ("Id"),
    "GeolocationId" bigint REFERENCES public."Geolocation" ("Id"),
    "AreaId" bigint REFERENCES public."Area" ("Id")
);

CREATE TABLE public."UserNotify" (
    "NotifyId" bigint NOT NULL REFERENCES public."Notify" ("Id") ON DELETE CASCADE,
    "UserId" bigint NOT NULL REFERENCES public."User" ("Id"),
    "Read" boolean NOT NULL DEFAULT false,
    PRIMARY KEY ("NotifyId", "UserId")
);

CREATE TABLE public."NotifyGateway" (
    "Id" bigserial PRIMARY KEY,
    "UserId" bigint NOT NULL REFERENCES public."User" ("Id"),
    "PropertyId" bigint NOT NULL REFERENCES public."Property" ("Id"),
    "Type" smallint NOT NULL,
    "Gateway" text NOT NULL,
    "Server" text NOT NULL,
    "Subject" text NOT NULL,
    "Message" text NOT NULL,
    "EmailSent" boolean NOT NULL DEFAULT false
);

CREATE TABLE public."Texts" (
    "Key" text NOT NULL,
    "Language" text NOT NULL,
    "Text" text NOT NULL,
    PRIMARY KEY ("Key", "Language")
);

CREATE FUNCTION public.get_texts_translations(language text)
RETURNS TABLE ("Key" text, "Text" text) AS $$
    SELECT t."Key", t."Text" FROM public."Texts" t WHERE t."Language" = language;
$$ LANGUAGE sql STABLE;

-- Gateway notices not yet e-mailed, in the column order that NotifyRepository reads.
CREATE FUNCTION public.get_gateway_notifications()
RETURNS TABLE ("Email" text, "Username" text, "Language" text, "Type" smallint, "Property" text,
               "Gateway" text, "Server" text, "Id" bigint, "Subject" text, "Message" text, "EmailSent" boolean) AS $$
    SELECT u."Email", u."Name", u."DefaultLanguage", ng."Type", p."Name",
           ng."Gateway", ng."Server", ng."Id", ng."Subject", ng."Message", ng."EmailSent"
    FROM public."NotifyGateway" ng
    JOIN public."User" u ON u."Id" = ng."UserId"
    JOIN public."Property" p ON p."Id" = ng."PropertyId"
    WHERE ng."EmailSent" = false;
$$ LANGUAGE sql STABLE;

INSERT INTO public."Texts" ("Key", "Language", "Text") VALUES
    ('Male', 'en', 'male'),
    ('Female', 'en', 'female'),
    ('Animal', 'en', 'Animal'),
    ('Device', 'en', 'Device'),
    ('Date', 'en', 'Date'),
    ('Coordinate', 'en', 'Coordinate'),
    ('Battery', 'en', 'Battery'),
    ('Area', 'en', 'Area'),
    ('AlertBattery', 'en', 'Low battery'),
    ('AlertAnimalOutArea', 'en', 'Animal out of its area'),
    ('AlertAnimalOutProperty', 'en', 'Animal out of the property'),
    ('AlertDeviceReset', 'en', 'Device restarted'),
    ('AlertFallenDevice', 'en', 'Device fallen'),
    ('AlertReturnToActive', 'en', 'Device active again'),
    ('AlertAnomalyOnDevice', 'en', 'Anomaly on the device');
