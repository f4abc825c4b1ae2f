/* XE import objects of SQL Perf Monitor, run in the import database (xe.importDatabase).
   SQL Server 2016 SP1 and later (CREATE OR ALTER); safe to run again.
   dbo.XE_Event        imported events, one row per event
   dbo.usp_XE_ImportFile  reads event files (sys.fn_xe_file_target_read_file) into dbo.XE_Event
   dbo.vXE_Trace       the events as the monitor reads them */
IF OBJECT_ID(N'dbo.XE_Event', N'U') IS NULL
CREATE TABLE dbo.XE_Event
(
    id              bigint IDENTITY(1, 1) NOT NULL CONSTRAINT PK_XE_Event PRIMARY KEY,
    session_name    sysname       NOT NULL,
    file_name       nvarchar(260) NOT NULL,
    file_offset     bigint        NOT NULL,
    event_time_utc  datetime2(3)  NULL,
    event_name      nvarchar(128) NOT NULL,
    database_name   nvarchar(128) NULL,
    client_app_name nvarchar(256) NULL,
    username        nvarchar(256) NULL,
    duration_ms     bigint        NULL,
    cpu_time_ms     bigint        NULL,
    logical_reads   bigint        NULL,
    physical_reads  bigint        NULL,
    writes          bigint        NULL,
    row_count       bigint        NULL,
    result          nvarchar(60)  NULL,
    statement       nvarchar(max) NULL,
    batch_text      nvarchar(max) NULL,
    sql_text        nvarchar(max) NULL,
    event_xml       xml           NULL,
    imported_utc    datetime2(3)  NOT NULL CONSTRAINT DF_XE_Event_imported DEFAULT SYSUTCDATETIME(),
    INDEX IX_XE_Event_file NONCLUSTERED (session_name, file_name, file_offset),
    INDEX IX_XE_Event_time NONCLUSTERED (session_name, event_time_utc)
);
GO

CREATE OR ALTER PROCEDURE dbo.usp_XE_ImportFile
    @SessionName sysname,
    @FilePattern nvarchar(260),
    @KeepRawXml  bit = 0
AS
BEGIN
    SET NOCOUNT ON;

    CREATE TABLE #ev (file_name nvarchar(260) NOT NULL, file_offset bigint NOT NULL, x xml NOT NULL);

    INSERT #ev (file_name, file_offset, x)
    SELECT f.file_name, f.file_offset, CAST(f.event_data AS xml)
    FROM sys.fn_xe_file_target_read_file(@FilePattern, NULL, NULL, NULL) AS f;

    DECLARE @files int = (SELECT COUNT(DISTINCT file_name) FROM #ev), @events int;

    -- The events of one buffer share its file offset, and a buffer is written whole, so a
    -- buffer (file name + offset) already in the table was imported completely.
    INSERT dbo.XE_Event (session_name, file_name, file_offset, event_time_utc, event_name,
        database_name, client_app_name, username, duration_ms, cpu_time_ms, logical_reads,
        physical_reads, writes, row_count, result, statement, batch_text, sql_text, event_xml)
    SELECT @SessionName, e.file_name, e.file_offset, v.event_time_utc, v.event_name,
        v.database_name, v.client_app_name, v.username,
        -- file_read/write_completed give duration in ms, the completed statements in microseconds
        CASE WHEN v.event_name LIKE N'file[_]%' THEN v.duration ELSE v.duration / 1000 END,
        v.cpu_time / 1000, v.logical_reads, v.physical_reads, v.writes, v.row_count, v.result,
        v.statement, v.batch_text, v.sql_text,
        CASE WHEN @KeepRawXml = 1 THEN e.x END
    FROM #ev AS e
    CROSS APPLY (SELECT
        e.x.value('(event/@timestamp)[1]', 'datetime2(3)') AS event_time_utc,
        e.x.value('(event/@name)[1]', 'nvarchar(128)') AS event_name,
        COALESCE(e.x.value('(event/action[@name="database_name"]/value)[1]', 'nvarchar(128)'),
                 e.x.value('(event/data[@name="database_name"]/value)[1]', 'nvarchar(128)')) AS database_name,
        e.x.value('(event/action[@name="client_app_name"]/value)[1]', 'nvarchar(256)') AS client_app_name,
        e.x.value('(event/action[@name="username"]/value)[1]', 'nvarchar(256)') AS username,
        e.x.value('(event/data[@name="duration"]/value)[1]', 'bigint') AS duration,
        e.x.value('(event/data[@name="cpu_time"]/value)[1]', 'bigint') AS cpu_time,
        e.x.value('(event/data[@name="logical_reads"]/value)[1]', 'bigint') AS logical_reads,
        e.x.value('(event/data[@name="physical_reads"]/value)[1]', 'bigint') AS physical_reads,
        e.x.value('(event/data[@name="writes"]/value)[1]', 'bigint') AS writes,
        e.x.value('(event/data[@name="row_count"]/value)[1]', 'bigint') AS row_count,
        e.x.value('(event/data[@name="result"]/text)[1]', 'nvarchar(60)') AS result,
        e.x.value('(event/data[@name="statement"]/value)[1]', 'nvarchar(max)') AS statement,
        e.x.value('(event/data[@name="batch_text"]/value)[1]', 'nvarchar(max)') AS batch_text,
        e.x.value('(event/action[@name="sql_text"]/value)[1]', 'nvarchar(max)') AS sql_text
    ) AS v
    WHERE NOT EXISTS (SELECT 1 FROM dbo.XE_Event AS t
                      WHERE t.session_name = @SessionName AND t.file_name = e.file_name
                        AND t.file_offset = e.file_offset);

    SET @events = @@ROWCOUNT;

    SELECT @SessionName AS session_name, @files AS files_read, @events AS events_imported;
END;
GO

CREATE OR ALTER VIEW dbo.vXE_Trace
AS
SELECT session_name, event_time_utc,
       -- shifted by the server's current offset from UTC
       DATEADD(MINUTE, DATEPART(TZOFFSET, SYSDATETIMEOFFSET()), event_time_utc) AS event_time_local,
       event_name, database_name, client_app_name, username, duration_ms, cpu_time_ms,
       logical_reads, physical_reads, writes, row_count, result, statement, batch_text, sql_text
FROM dbo.XE_Event;
GO
