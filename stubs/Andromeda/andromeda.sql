-- Stand-in for the monitoring centre's SQL Server database (stubs/Andromeda): the tables and the
-- procedures that this project calls, as PostgreSQL functions in schema dbo, with sample rows.
-- Object numbers are stored as the code sends them: the decimal digits read as hex (1234 -> 4660).
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;

CREATE TABLE dbo.EventSource (
    EventSourceId serial PRIMARY KEY,
    EventSourceTypeId uuid NOT NULL,
    Name text NOT NULL,
    Description text NULL,
    Enabled boolean NOT NULL,
    Params text NOT NULL
);

CREATE TABLE dbo.Object (
    ObjectId serial PRIMARY KEY,
    ObjectNumber integer NOT NULL UNIQUE,
    IsCML boolean NOT NULL,
    TransmitterId text NULL,
    DeviceCSN bigint NULL,
    DeviceHWVersion bigint NULL,
    DeviceSWVersion bigint NULL
);

-- A part of a split object: what a transmitter reports as object TransObjNumber, part
-- TransPartNumber, is the object ObjectId.
CREATE TABLE dbo.ObjectPart (
    TransmitterId text NOT NULL,
    TransObjNumber integer NOT NULL,
    TransPartNumber integer NOT NULL,
    ObjectId integer NOT NULL REFERENCES dbo.Object(ObjectId),
    PRIMARY KEY (TransmitterId, TransObjNumber, TransPartNumber)
);

CREATE TABLE dbo.CMLCommandQueue (
    CommandId serial PRIMARY KEY,
    DeviceIDC text NOT NULL,
    CommandType integer NOT NULL,
    CommandIntArg1 integer NOT NULL
);

CREATE FUNCTION dbo.GetEventSourcesOfType(p_type uuid)
RETURNS TABLE (EventSourceId integer, Name text, Description text, Enabled boolean, Params text)
LANGUAGE sql AS $$
    SELECT e.EventSourceId, e.Name, e.Description, e.Enabled, e.Params
    FROM dbo.EventSource e WHERE e.EventSourceTypeId = p_type ORDER BY e.EventSourceId
$$;

CREATE FUNCTION dbo.GetCMLEventSources()
RETURNS TABLE (EventSourceId integer, Name text, Description text, Enabled boolean, Params text)
LANGUAGE sql AS $$ SELECT * FROM dbo.GetEventSourcesOfType('c814715a-a83b-4ab4-b181-8e517da02f7c') $$;

CREATE FUNCTION dbo.GetJupiterEventSources()
RETURNS TABLE (EventSourceId integer, Name text, Description text, Enabled boolean, Params text)
LANGUAGE sql AS $$ SELECT * FROM dbo.GetEventSourcesOfType('650d092e-23a1-4d27-a3ec-e8835bd0943a') $$;

-- Operation 1 adds a source, 2 updates it, 3 deletes it.
CREATE FUNCTION dbo.ModifyEventSource(p_id integer, p_type uuid, p_name text, p_description text,
                                      p_enabled boolean, p_params text, p_operation integer)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF p_operation = 1 THEN
        INSERT INTO dbo.EventSource (EventSourceTypeId, Name, Description, Enabled, Params)
        VALUES (p_type, p_name, p_description, p_enabled, p_params);
    ELSIF p_operation = 2 THEN
        UPDATE dbo.EventSource SET EventSourceTypeId = p_type, Name = p_name, Description = p_description,
               Enabled = p_enabled, Params = p_params
        WHERE EventSourceId = p_id;
    ELSIF p_operation = 3 THEN
        DELETE FROM dbo.EventSource WHERE EventSourceId = p_id;
    ELSE
        RAISE EXCEPTION 'Unknown operation %', p_operation;
    END IF;
END $$;

-- -1 unknown object or not on CML equipment, -2 the transmitter is bound to another object,
-- -3 the object is bound to another transmitter, 0 no transmitter yet, 1 bound to this one.
CREATE FUNCTION dbo.CheckObjectCMLTransmitterId(deviceObjectNumber integer, deviceTransmitterID text,
                                                OUT checkResult integer)
LANGUAGE plpgsql AS $$
DECLARE o dbo.Object;
BEGIN
    SELECT * INTO o FROM dbo.Object WHERE ObjectNumber = deviceObjectNumber;
    IF NOT FOUND OR NOT o.IsCML THEN
        checkResult := -1;
    ELSIF EXISTS (SELECT 1 FROM dbo.Object WHERE TransmitterId = deviceTransmitterID
                                             AND ObjectNumber <> deviceObjectNumber) THEN
        checkResult := -2;
    ELSIF o.TransmitterId IS NULL THEN
        checkResult := 0;
    ELSIF o.TransmitterId = deviceTransmitterID THEN
        checkResult := 1;
    ELSE
        checkResult := -3;
    END IF;
END $$;

-- -1 unknown object, -3 bound to another transmitter, 0 bound to this one, 1 no transmitter yet.
CREATE FUNCTION dbo.CheckObjectCMLTransmitterId2(ObjectNumber integer, TransmitterID text,
                                                 OUT checkResult integer)
LANGUAGE plpgsql AS $$
DECLARE o dbo.Object;
BEGIN
    SELECT * INTO o FROM dbo.Object x WHERE x.ObjectNumber = CheckObjectCMLTransmitterId2.ObjectNumber;
    IF NOT FOUND OR NOT o.IsCML THEN
        checkResult := -1;
    ELSIF o.TransmitterId IS NULL THEN
        checkResult := 1;
    ELSIF o.TransmitterId = CheckObjectCMLTransmitterId2.TransmitterID THEN
        checkResult := 0;
    ELSE
        checkResult := -3;
    END IF;
END $$;

-- NULL when no object has that number.
CREATE FUNCTION dbo.GetObjectIdByNumber(objectNumber integer, OUT ObjectId integer)
LANGUAGE sql AS $$
    SELECT o.ObjectId FROM dbo.Object o WHERE o.ObjectNumber = GetObjectIdByNumber.objectNumber
$$;

CREATE FUNCTION dbo.ModifyObjectTransmitter(p_objectId integer, p_transmitterId text, p_csn bigint,
                                            p_hwVersion bigint, p_swVersion bigint)
RETURNS void LANGUAGE sql AS $$
    UPDATE dbo.Object SET TransmitterId = p_transmitterId, DeviceCSN = p_csn,
           DeviceHWVersion = p_hwVersion, DeviceSWVersion = p_swVersion
    WHERE ObjectId = p_objectId
$$;

-- Takes the oldest queued command of the device off the queue; NULL and NULL when there is none.
CREATE FUNCTION dbo.CMLCommandGetQueue(DeviceIDC text, OUT CommandType integer, OUT CommandIntArg1 integer)
LANGUAGE plpgsql AS $$
DECLARE c dbo.CMLCommandQueue;
BEGIN
    DELETE FROM dbo.CMLCommandQueue q
    WHERE q.CommandId = (SELECT MIN(x.CommandId) FROM dbo.CMLCommandQueue x
                         WHERE x.DeviceIDC = CMLCommandGetQueue.DeviceIDC)
    RETURNING * INTO c;
    CommandType := c.CommandType;
    CommandIntArg1 := c.CommandIntArg1;
END $$;

-- The object number of that part of a split object, NULL when there is none.
CREATE FUNCTION dbo.GetObjectNumberAsPart(TransmitterID text, TransObjNumber integer, TransPartNumber integer,
                                          OUT ObjectNumber integer)
LANGUAGE sql AS $$
    SELECT o.ObjectNumber FROM dbo.ObjectPart p JOIN dbo.Object o ON o.ObjectId = p.ObjectId
    WHERE p.TransmitterId = GetObjectNumberAsPart.TransmitterID
      AND p.TransObjNumber = GetObjectNumberAsPart.TransObjNumber
      AND p.TransPartNumber = GetObjectNumberAsPart.TransPartNumber
$$;

-- Sample rows
INSERT INTO dbo.EventSource (EventSourceTypeId, Name, Description, Enabled, Params) VALUES
('c814715a-a83b-4ab4-b181-8e517da02f7c', 'CML GSM 1', 'Коммуникаторы GSM, первый порт', true,
 'InternalNumber=9001;CommChannelNum=3;ObjNumShift=0;Host=0.0.0.0;Port=18201;ChannelType=5;CryptoMethod=1;PingInterval=60'),
('c814715a-a83b-4ab4-b181-8e517da02f7c', 'CML GSM 2', NULL, true,
 'InternalNumber=9002;CommChannelNum=4;ObjNumShift=1000;Host=0.0.0.0;Port=18202;ChannelType=4;CryptoMethod=1;PingInterval=30'),
('650d092e-23a1-4d27-a3ec-e8835bd0943a', 'Jupiter', 'Приборы Юпитер', true,
 'InternalNumber=9003;CommChannelNum=5;ObjNumShift=0;Host=0.0.0.0;Port=18301;ChannelType=5;PingInterval=90');

INSERT INTO dbo.Object (ObjectNumber, IsCML, TransmitterId) VALUES
(x'1234'::integer, true, '0102030405060708090A0B0C'),  -- 1234, bound to its transmitter
(x'1235'::integer, true, NULL),                        -- 1235, no transmitter yet
(x'1236'::integer, true, 'AABBCCDDEEFF00112233AABB'),  -- 1236, bound to another transmitter
(x'1240'::integer, true, '4E4F5244000000000000001A'),  -- 1240, a Nord GSM split object
(x'1241'::integer, true, NULL),                        -- 1241, part 1 of object 1240
(x'5555'::integer, false, NULL),                       -- 5555, not on CML equipment
(x'2234'::integer, true, NULL);                        -- 2234, object 1234 through CML GSM 2

INSERT INTO dbo.ObjectPart (TransmitterId, TransObjNumber, TransPartNumber, ObjectId)
SELECT '4E4F5244000000000000001A', x'1240'::integer, 1, ObjectId FROM dbo.Object WHERE ObjectNumber = x'1241'::integer;

INSERT INTO dbo.CMLCommandQueue (DeviceIDC, CommandType, CommandIntArg1) VALUES
('4E4F5244000000000000001A', 1, 3);
