-- Database maintenance for SUSDB, sent by WSUS_Cleanup_CL.exe as one batch (SqlClient does not
-- understand GO): rebuilds the fragmented indexes, reorganizes the lightly fragmented ones, then
-- updates the statistics.
SET NOCOUNT ON;
DECLARE @command nvarchar(max);
DECLARE indexes CURSOR LOCAL FAST_FORWARD FOR
    SELECT N'ALTER INDEX ' + QUOTENAME(i.name) + N' ON ' + QUOTENAME(SCHEMA_NAME(o.schema_id)) + N'.' + QUOTENAME(o.name)
        + CASE WHEN f.avg_fragmentation_in_percent > 30 THEN N' REBUILD' ELSE N' REORGANIZE' END
    FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') AS f
    JOIN sys.indexes AS i ON i.object_id = f.object_id AND i.index_id = f.index_id
    JOIN sys.objects AS o ON o.object_id = f.object_id
    WHERE f.avg_fragmentation_in_percent > 10 AND f.page_count > 1000 AND i.name IS NOT NULL;
OPEN indexes;
FETCH NEXT FROM indexes INTO @command;
WHILE @@FETCH_STATUS = 0
BEGIN
    EXEC sp_executesql @command;
    FETCH NEXT FROM indexes INTO @command;
END;
CLOSE indexes;
DEALLOCATE indexes;
EXEC sp_updatestats;
