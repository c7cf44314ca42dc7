-- The MYCS database for PostgreSQL, the database that runs here (the service itself was written
-- for SQL Server; stubs/SqlClient stands in for System.Data.SqlClient). SQL Server's bit is
-- smallint (0/1). Each stored procedure the data layer calls is a function of the same name that
-- takes the parameters the code passes and returns what the caller reads. Idempotent: the setup
-- script loads it on every start.

CREATE TABLE IF NOT EXISTS Machines (
    Id                    serial PRIMARY KEY,
    LastUpdated           timestamp        NOT NULL,
    UniqueIndx            text             NOT NULL,
    MachineName           text             NOT NULL DEFAULT '',
    IpHostName            text             NOT NULL DEFAULT '',
    IpAddresses           text             NOT NULL DEFAULT 'null',
    OSVer                 text             NOT NULL DEFAULT '',
    ProcessorArch         text             NOT NULL DEFAULT '',
    PhysicalRam           bigint           NOT NULL DEFAULT 0,
    ProcessorCount        int              NOT NULL DEFAULT 0,
    ClientVersion         text             NOT NULL DEFAULT '',
    ProcessorID           text             NOT NULL DEFAULT '',
    Timezone              text             NOT NULL DEFAULT '',
    CurrentMachineTime    timestamp        NOT NULL,
    RegClientTimestamp    timestamp        NOT NULL,
    NetAdapters           text             NOT NULL DEFAULT 'null',
    HardNetWired          smallint         NOT NULL DEFAULT 0,
    VideoAdapters         text             NOT NULL DEFAULT 'null',
    ListenSocketAddr      text             NOT NULL DEFAULT '',
    PID                   int              NOT NULL DEFAULT 0,
    WSConnected           smallint         NOT NULL DEFAULT 0,
    OnACPower             smallint         NOT NULL DEFAULT 0,
    BatteryPerc           int              NOT NULL DEFAULT 0,
    IdleSeconds           bigint           NOT NULL DEFAULT 0,
    RoundTripLatency      interval         NOT NULL DEFAULT interval '0',
    OSRuntimeSeconds      bigint           NOT NULL DEFAULT 0,
    RuntimeReceived       smallint         NOT NULL DEFAULT 0,
    SystemCalcCapability  bigint           NOT NULL DEFAULT 0,
    GPUCalcCapability     double precision NOT NULL DEFAULT 0,
    OutstandingCalls      int              NOT NULL DEFAULT 0,
    ServiceCallsPerHour   double precision NOT NULL DEFAULT 0,
    WebSockEndPointServer text             NOT NULL DEFAULT '',
    RAvCPU                double precision NOT NULL DEFAULT 0,
    RPercCPUOver80        double precision NOT NULL DEFAULT 0,
    RAvMemAvail           double precision NOT NULL DEFAULT 0,
    RAvPgSec              double precision NOT NULL DEFAULT 0,
    RPercPgSecOver500     double precision NOT NULL DEFAULT 0,
    RAvDiskQ              double precision NOT NULL DEFAULT 0,
    RPercDiskQOver20      double precision NOT NULL DEFAULT 0,
    RTimestamp            timestamp        NOT NULL
);
CREATE INDEX IF NOT EXISTS Machines_UniqueIndx ON Machines (UniqueIndx);
CREATE INDEX IF NOT EXISTS Machines_MachineName ON Machines (MachineName);

-- An administrator registers a module with its lower-cased group name, e.g. 'mymodule.e.1'.
CREATE TABLE IF NOT EXISTS RegisteredModules (
    Id                   serial PRIMARY KEY,
    ModuleBinaryFileName text NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS ModulesOnMachines (
    Id                       serial PRIMARY KEY,
    MachineID                int NOT NULL REFERENCES Machines (Id) ON DELETE CASCADE,
    ModuleID                 int NOT NULL REFERENCES RegisteredModules (Id) ON DELETE CASCADE,
    AvModuleExecutionTime    double precision NOT NULL DEFAULT 0,
    StDevModuleExecutionTime double precision NOT NULL DEFAULT 0,
    AvModuleProcessorTime    double precision NOT NULL DEFAULT 0,
    AvModuleRamUseWS         bigint NOT NULL DEFAULT 0,
    AvModuleRamUsePB         bigint NOT NULL DEFAULT 0,
    JsonBlobContext          text NULL,
    JsonValidationParm       int NULL
);

CREATE TABLE IF NOT EXISTS ModelsInVRam (
    Id                serial PRIMARY KEY,
    MachineName       text NOT NULL,
    ModelDataJson     text NOT NULL,
    MYCSServer        text NOT NULL,
    LatestModelExpiry timestamp NOT NULL,
    LastUpdated       timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS AsyncRequests (
    Id               serial PRIMARY KEY,
    ServiceProcessor text NOT NULL,
    Module           text NOT NULL,
    UniqueID         text NOT NULL,
    StartTime        timestamp NOT NULL,
    LastUpdated      timestamp NULL,
    State            int NOT NULL DEFAULT 0,
    ReturnCode       int NULL
);

-- A registration is a zombie once it has gone two reporting intervals (20 minutes) without an
-- update; LastUpdated is UTC.
CREATE OR REPLACE FUNCTION IsZombie(lastUpdated timestamp) RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT $1 < (now() AT TIME ZONE 'utc') - interval '20 minutes'
$$;

-- Machine readers: rows of Machines; the caller then reads each machine's modules.

-- Connected machines whose module context lists the model; @MYCSServer is not used.
CREATE OR REPLACE FUNCTION spGetMachinesByModelName(MYCSServer text, NumMachines int, SearchModelName text)
RETURNS SETOF Machines LANGUAGE sql STABLE AS $$
    SELECT m.* FROM Machines m
    WHERE m.WSConnected = 1 AND EXISTS (
        SELECT 1 FROM ModulesOnMachines mm
        WHERE mm.MachineID = m.Id AND mm.JsonBlobContext IS NOT NULL
          AND mm.JsonBlobContext::jsonb -> 'models' @> jsonb_build_array(jsonb_build_object('name', $3)))
    ORDER BY m.OutstandingCalls, m.Id
    LIMIT $2
$$;

-- Up to @NumMachines connected machines, fewest OutstandingCalls first, leaving out stressed ones
-- (RAvCPU > 60 or RPercCPUOver80 > 10) unless @Stressed; @Type has no column to filter on.
CREATE OR REPLACE FUNCTION spRequestClientBatch(MYCSServer text, NumMachines int, Stressed smallint, Type text)
RETURNS SETOF Machines LANGUAGE sql STABLE AS $$
    SELECT m.* FROM Machines m
    WHERE m.WSConnected = 1
      AND ($3 = 1 OR m.RuntimeReceived = 0 OR NOT (m.RAvCPU > 60 OR m.RPercCPUOver80 > 10))
    ORDER BY m.OutstandingCalls, m.Id
    LIMIT $2
$$;

-- Every machine, zombies only when @Zombie.
CREATE OR REPLACE FUNCTION spGetAllMachines(Zombie smallint)
RETURNS SETOF Machines LANGUAGE sql STABLE AS $$
    SELECT m.* FROM Machines m WHERE $1 = 1 OR NOT IsZombie(m.LastUpdated) ORDER BY m.Id
$$;

-- The newest registration of that name, connected ones first.
CREATE OR REPLACE FUNCTION spFindMachine(MachineName text)
RETURNS SETOF Machines LANGUAGE sql STABLE AS $$
    SELECT m.* FROM Machines m WHERE lower(m.MachineName) = lower($1) ORDER BY m.WSConnected DESC, m.Id DESC LIMIT 1
$$;

CREATE OR REPLACE FUNCTION spFindMachineByIndx(UniqueIndx text, WSConnected smallint)
RETURNS SETOF Machines LANGUAGE sql STABLE AS $$
    SELECT m.* FROM Machines m WHERE m.UniqueIndx = $1 AND m.WSConnected = $2 ORDER BY m.Id DESC LIMIT 1
$$;

CREATE OR REPLACE FUNCTION spFindMachineByID(ID int)
RETURNS SETOF Machines LANGUAGE sql STABLE AS $$
    SELECT m.* FROM Machines m WHERE m.Id = $1
$$;

-- The modules of the newest registration of that machine name.
CREATE OR REPLACE FUNCTION spFindMachineModulesData(MachineName text)
RETURNS TABLE (ModuleGroupName text, AvModuleExecutionTime double precision, StDevModuleExecutionTime double precision,
               AvModuleProcessorTime double precision, AvModuleRamUseWS bigint, AvModuleRamUsePB bigint,
               JsonBlobContext text, JsonValidationParm int)
LANGUAGE sql STABLE AS $$
    SELECT r.ModuleBinaryFileName, mm.AvModuleExecutionTime, mm.StDevModuleExecutionTime, mm.AvModuleProcessorTime,
           mm.AvModuleRamUseWS, mm.AvModuleRamUsePB, mm.JsonBlobContext, mm.JsonValidationParm
    FROM ModulesOnMachines mm JOIN RegisteredModules r ON r.Id = mm.ModuleID
    WHERE mm.MachineID = (SELECT max(m.Id) FROM Machines m WHERE m.MachineName = $1)
    ORDER BY mm.Id
$$;

-- Machine writers. The two called with "exec" receive every value as text, in the order of the
-- data layer's value lists, and return the Machines Id.

CREATE OR REPLACE FUNCTION spInsertMachine(
    p0 text, p1 text, p2 text, p3 text, p4 text, p5 text, p6 text, p7 text, p8 text, p9 text,
    p10 text, p11 text, p12 text, p13 text, p14 text, p15 text, p16 text, p17 text, p18 text, p19 text,
    p20 text, p21 text, p22 text, p23 text, p24 text, p25 text, p26 text, p27 text, p28 text, p29 text,
    p30 text, p31 text, p32 text, p33 text, p34 text, p35 text, p36 text, p37 text)
RETURNS int LANGUAGE sql AS $$
    INSERT INTO Machines (LastUpdated, UniqueIndx, MachineName, IpHostName, IpAddresses, OSVer, ProcessorArch, PhysicalRam,
        ProcessorCount, ClientVersion, ProcessorID, Timezone, CurrentMachineTime, RegClientTimestamp, NetAdapters, HardNetWired,
        VideoAdapters, ListenSocketAddr, WSConnected, OnACPower, BatteryPerc, IdleSeconds, RoundTripLatency, OSRuntimeSeconds,
        RuntimeReceived, SystemCalcCapability, GPUCalcCapability, OutstandingCalls, ServiceCallsPerHour, WebSockEndPointServer,
        RAvCPU, RPercCPUOver80, RAvMemAvail, RAvPgSec, RPercPgSecOver500, RAvDiskQ, RPercDiskQOver20, RTimestamp)
    VALUES ($1::timestamp, $2, $3, $4, $5, $6, $7, $8::bigint,
        $9::int, $10, $11, $12, $13::timestamp, $14::timestamp, $15, $16::boolean::int,
        $17, $18, $19::boolean::int, $20::boolean::int, $21::int, $22::bigint, $23::interval, $24::bigint,
        $25::boolean::int, $26::bigint, $27::double precision, $28::int, $29::double precision, $30,
        $31::double precision, $32::double precision, $33::double precision, $34::double precision,
        $35::double precision, $36::double precision, $37::double precision, $38::timestamp)
    RETURNING Id
$$;

CREATE OR REPLACE FUNCTION spUpdateMachine(
    p0 text, p1 text, p2 text, p3 text, p4 text, p5 text, p6 text, p7 text, p8 text, p9 text,
    p10 text, p11 text, p12 text, p13 text, p14 text, p15 text, p16 text, p17 text, p18 text, p19 text,
    p20 text, p21 text, p22 text, p23 text, p24 text)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (
        UPDATE Machines SET LastUpdated = $1::timestamp, CurrentMachineTime = $3::timestamp, WSConnected = $4::boolean::int,
            OnACPower = $5::boolean::int, BatteryPerc = $6::int, IdleSeconds = $7::bigint, HardNetWired = $8::boolean::int,
            IpAddresses = $9, NetAdapters = $10, VideoAdapters = $11, OSRuntimeSeconds = $12::bigint,
            RoundTripLatency = $13::interval, RuntimeReceived = $14::boolean::int, SystemCalcCapability = $15::bigint,
            GPUCalcCapability = $16::double precision, ServiceCallsPerHour = $17::double precision,
            RAvCPU = $18::double precision, RPercCPUOver80 = $19::double precision, RAvMemAvail = $20::double precision,
            RAvPgSec = $21::double precision, RPercPgSecOver500 = $22::double precision, RAvDiskQ = $23::double precision,
            RPercDiskQOver20 = $24::double precision, RTimestamp = $25::timestamp
        WHERE Id = (SELECT max(Id) FROM Machines WHERE UniqueIndx = $2)
        RETURNING Id)
    SELECT coalesce((SELECT Id FROM updated), 0)
$$;

CREATE OR REPLACE FUNCTION spImmediateChange(LastUpdated timestamp, UniqueIndx text, CurrentMachineTime timestamp,
    WSConnected smallint, WSEndpointAddr text, IdleSeconds int, OnACPower smallint, BatteryPerc int,
    RoundTripLatency interval, SystemCalcCapability int, GPUCalcCapability double precision)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (
        UPDATE Machines SET LastUpdated = $1, CurrentMachineTime = $3, WSConnected = $4, WebSockEndPointServer = coalesce($5, WebSockEndPointServer),
            IdleSeconds = $6, OnACPower = $7, BatteryPerc = $8, RoundTripLatency = $9, SystemCalcCapability = $10,
            GPUCalcCapability = $11
        WHERE Id = (SELECT max(Id) FROM Machines WHERE UniqueIndx = $2)
        RETURNING Id)
    SELECT coalesce((SELECT Id FROM updated), 0)
$$;

-- Removes the registration (and its module rows); returns the Id removed, 0 when none.
CREATE OR REPLACE FUNCTION spDeleteMachine(LastUpdated timestamp, UniqueIndx text)
RETURNS int LANGUAGE sql AS $$
    WITH deleted AS (DELETE FROM Machines WHERE UniqueIndx = $2 RETURNING Id)
    SELECT coalesce(max(Id), 0) FROM deleted
$$;

CREATE OR REPLACE FUNCTION spUpdateMachineTimeStampID(ID int, LastUpdated timestamp)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET LastUpdated = $2 WHERE Id = $1 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

CREATE OR REPLACE FUNCTION spUpdateMachineTimeStamp(UniqueIndx text, LastUpdated timestamp)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET LastUpdated = $2 WHERE UniqueIndx = $1 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

-- The connection server opened the PC's WebSocket: the PC is connected from that address.
CREATE OR REPLACE FUNCTION spUpdateMachineWSConnectionUsingID(ID int, LastUpdated timestamp, ListenSocketAddr text, PID int)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET LastUpdated = $2, ListenSocketAddr = $3, PID = $4, WSConnected = 1 WHERE Id = $1 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

CREATE OR REPLACE FUNCTION spUpdateMachineWSConnection(UniqueIndx text, LastUpdated timestamp, ListenSocketAddr text)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET LastUpdated = $2, ListenSocketAddr = $3, WSConnected = 1 WHERE UniqueIndx = $1 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

-- A connection server (re)started: the sockets its machines had are gone. @PID is its process id.
CREATE OR REPLACE FUNCTION spUpdateWSConnectedStatusNewConnsInstance(WebSockServerEP text, PID int)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET WSConnected = 0 WHERE lower(WebSockEndPointServer) = lower($1) AND WSConnected = 1 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

CREATE OR REPLACE FUNCTION spMarkDroppedConns(LastUpdated timestamp, UniqueIndx text)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET WSConnected = 0, LastUpdated = $1 WHERE UniqueIndx = $2 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

-- Marks connected zombies disconnected and returns how many.
CREATE OR REPLACE FUNCTION spMachineSessionCleanup()
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (UPDATE Machines SET WSConnected = 0 WHERE WSConnected = 1 AND IsZombie(LastUpdated) RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

-- Async requests: State 0 running, 1 completed, 2 cancelled, 3 timeout.

CREATE OR REPLACE FUNCTION spInsertAsyncRequest(ServiceProcessor text, Module text, UniqueID text, StartTime timestamp)
RETURNS numeric LANGUAGE sql AS $$
    INSERT INTO AsyncRequests (ServiceProcessor, Module, UniqueID, StartTime) VALUES ($1, $2, $3, $4) RETURNING Id::numeric
$$;

CREATE OR REPLACE FUNCTION spUpdateAsyncRequest(LastUpdated timestamp, ServiceProcessor text, State int, CausalityID text, ReturnCode int)
RETURNS int LANGUAGE sql AS $$
    WITH updated AS (
        UPDATE AsyncRequests SET LastUpdated = $1, State = $3, ReturnCode = $5
        WHERE UniqueID = $4 AND ServiceProcessor = $2 RETURNING 1)
    SELECT count(*)::int FROM updated
$$;

-- Models in VRAM: one record per machine, replaced on each report.

CREATE OR REPLACE FUNCTION sp_DeleteVRamRecsAndCreateNew(MachineName text, ModelsInVRamJson text, MYCSServer text, LatestModelExpiry timestamp)
RETURNS int LANGUAGE sql AS $$
    DELETE FROM ModelsInVRam WHERE MachineName = $1;
    INSERT INTO ModelsInVRam (MachineName, ModelDataJson, MYCSServer, LatestModelExpiry) VALUES ($1, $2, $3, $4);
    SELECT 1
$$;

-- The records written by a server other than @MYCSServer since @Since.
CREATE OR REPLACE FUNCTION sp_FindInVramModelsOnOtherMYCS(MYCSServer text, Since timestamp)
RETURNS TABLE (MachineName text, ModelDataJson text, LatestModelExpiry timestamp) LANGUAGE sql STABLE AS $$
    SELECT v.MachineName, v.ModelDataJson, v.LatestModelExpiry FROM ModelsInVRam v
    WHERE v.MYCSServer <> $1 AND v.LastUpdated >= $2
    ORDER BY v.Id
$$;
