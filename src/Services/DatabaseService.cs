/*
 * Stores and queries a file catalog in one SQLite database, opening a separate connection for each
 * call. InitializeAsync must run first: it creates the schema and decides whether the FTS5
 * full-text table can be used. A scan calls AddSourceAsync to get a source id, calls
 * UpsertFileAsync once per file with a shared scan id, then calls FinalizeScanAsync to hide rows
 * that scan did not touch. QueryFilesAsync turns the section and filter state into a parameterized
 * query, and ReadFile maps each row back to an object. The FTS flag is shared across calls and
 * decides whether upserts, source removal and search use file_fts.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MediaCatalog.Models;

namespace MediaCatalog.Services;

/// <summary>
/// Keeps no open connection between calls. Only the connection string and the FTS flag live on the
/// instance.
/// </summary>
public sealed class DatabaseService
{
    /// <summary>
    /// Built once in the constructor. Shared cache mode lets connections opened in this process
    /// share one page cache.
    /// </summary>
    private readonly string _cs;
    private readonly SimpleLogger _logger;
    /// <summary>
    /// Set by InitializeAsync. UpsertFileAsync clears it after an FTS error, and from then on this
    /// instance neither writes nor searches file_fts.
    /// </summary>
    private bool _ftsAvailable;
    public bool FtsAvailable => _ftsAvailable;

    public DatabaseService(AppPaths paths, SimpleLogger logger)
    {
        _logger = logger;
        _cs = new SqliteConnectionStringBuilder
        {
            DataSource = paths.Database,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        using var p = c.CreateCommand();
        p.CommandText = "PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        p.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Can be called again: every CREATE uses IF NOT EXISTS, and schema_info gets a row only while
    /// it is empty, so the version stays 1.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var c = Open();
        await using var cmd = c.CreateCommand();
        // files.full_path and sources.root_path are UNIQUE because they are the ON CONFLICT
        // targets of the upserts. Tag names use NOCASE, so "Beach" and "beach" are one tag. The
        // two date indexes lead with category or source and end with catalog_date_local DESC, id
        // DESC, which matches the default sort in QueryFilesAsync.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS schema_info(version INTEGER NOT NULL);
INSERT INTO schema_info(version) SELECT 1 WHERE NOT EXISTS(SELECT 1 FROM schema_info);
CREATE TABLE IF NOT EXISTS sources(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 root_path TEXT NOT NULL UNIQUE,
 display_name TEXT NOT NULL,
 volume_id TEXT NULL,
 is_drive_root INTEGER NOT NULL DEFAULT 0,
 is_enabled INTEGER NOT NULL DEFAULT 1,
 state INTEGER NOT NULL DEFAULT 0,
 indexed_count INTEGER NOT NULL DEFAULT 0,
 last_scan_utc TEXT NULL
);
CREATE TABLE IF NOT EXISTS files(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 source_id INTEGER NOT NULL REFERENCES sources(id) ON DELETE CASCADE,
 full_path TEXT NOT NULL UNIQUE,
 relative_path TEXT NOT NULL,
 name TEXT NOT NULL,
 name_normalized TEXT NOT NULL,
 extension TEXT NOT NULL,
 category INTEGER NOT NULL,
 size_bytes INTEGER NOT NULL,
 created_utc TEXT NOT NULL,
 modified_utc TEXT NOT NULL,
 media_date_local TEXT NULL,
 catalog_date_local TEXT NOT NULL,
 date_source INTEGER NOT NULL,
 width INTEGER NULL,
 height INTEGER NULL,
 duration_seconds REAL NULL,
 frame_rate REAL NULL,
 camera TEXT NULL,
 lens TEXT NULL,
 video_codec TEXT NULL,
 audio_codec TEXT NULL,
 document_author TEXT NULL,
 page_count INTEGER NULL,
 content_text TEXT NULL,
 content_state INTEGER NOT NULL DEFAULT 0,
 is_available INTEGER NOT NULL DEFAULT 1,
 scan_id TEXT NULL,
 last_indexed_utc TEXT NOT NULL,
 native_volume_serial TEXT NULL,
 native_file_id TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_files_category_date ON files(category,catalog_date_local DESC,id DESC);
CREATE INDEX IF NOT EXISTS ix_files_source_date ON files(source_id,catalog_date_local DESC,id DESC);
CREATE INDEX IF NOT EXISTS ix_files_ext ON files(extension);
CREATE INDEX IF NOT EXISTS ix_files_name ON files(name_normalized);
CREATE TABLE IF NOT EXISTS favorites(
 file_id INTEGER PRIMARY KEY REFERENCES files(id) ON DELETE CASCADE,
 added_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS tags(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL UNIQUE COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS file_tags(file_id INTEGER NOT NULL REFERENCES files(id) ON DELETE CASCADE,tag_id INTEGER NOT NULL REFERENCES tags(id) ON DELETE CASCADE,PRIMARY KEY(file_id,tag_id));
CREATE TABLE IF NOT EXISTS thumb_cache(file_id INTEGER NOT NULL REFERENCES files(id) ON DELETE CASCADE,size_class INTEGER NOT NULL,signature TEXT NOT NULL,path TEXT NOT NULL,last_access_utc TEXT NOT NULL,PRIMARY KEY(file_id,size_class));
""";
        await cmd.ExecuteNonQueryAsync();

        // Lightweight migrations for early builds. Failures are intentionally ignored because SQLite has no
        // universal ADD COLUMN IF NOT EXISTS in all environments. The native id index is created here,
        // after its columns exist, so an early database does not stop the batch above.
        await TryMigrationAsync(c, "ALTER TABLE files ADD COLUMN native_volume_serial TEXT NULL;");
        await TryMigrationAsync(c, "ALTER TABLE files ADD COLUMN native_file_id TEXT NULL;");
        await TryMigrationAsync(c, "CREATE INDEX IF NOT EXISTS ix_files_native_id ON files(native_volume_serial,native_file_id);");

        try
        {
            await using var fts = c.CreateCommand();
            // file_id is UNINDEXED, so it is stored but never searched. If the SQLite build lacks
            // fts5 this statement throws, and search falls back to name LIKE only.
            fts.CommandText = "CREATE VIRTUAL TABLE IF NOT EXISTS file_fts USING fts5(file_id UNINDEXED,name,content,tokenize='unicode61');";
            await fts.ExecuteNonQueryAsync();
            _ftsAvailable = true;
        }
        catch (SqliteException ex)
        {
            _ftsAvailable = false;
            _logger.Warn("FTS5 is unavailable; file-name search will remain enabled. " + ex.Message);
        }
    }

    /// <summary>
    /// Catches only SqliteException. For example, adding a column that CREATE TABLE already made
    /// raises a duplicate-column error, and that error is dropped here.
    /// </summary>
    private static async Task TryMigrationAsync(SqliteConnection c, string sql)
    {
        try { await using var m = c.CreateCommand(); m.CommandText = sql; await m.ExecuteNonQueryAsync(); }
        catch (SqliteException) { }
    }

    /// <summary>
    /// Rows come back in id order, which is the order sources were created, because AUTOINCREMENT
    /// ids only grow. last_scan_utc is not read.
    /// </summary>
    public async Task<List<CatalogSource>> GetSourcesAsync()
    {
        var list = new List<CatalogSource>();
        await using var c = Open(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,root_path,display_name,volume_id,is_drive_root,is_enabled,state,indexed_count FROM sources ORDER BY id";
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new CatalogSource
        {
            Id=r.GetInt64(0), RootPath=r.GetString(1), DisplayName=r.GetString(2), VolumeId=r.IsDBNull(3)?null:r.GetString(3), IsDriveRoot=r.GetInt32(4)!=0, IsEnabled=r.GetInt32(5)!=0, State=(SourceState)r.GetInt32(6), IndexedCount=r.GetInt64(7)
        });
        return list;
    }

    public async Task<long> AddSourceAsync(string path, string displayName, string? volumeId, bool driveRoot)
    {
        // Strips any trailing separator, then puts it back only for a drive root. For example,
        // "D:\Photos\" becomes "D:\Photos", while "D:\" becomes "D:" and then "D:\" again.
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + (driveRoot ? Path.DirectorySeparatorChar.ToString() : string.Empty);
        await using var c = Open(); await using var cmd = c.CreateCommand();
        // Re-adding an existing path keeps the row's id, state, indexed_count and is_drive_root,
        // updates only the name and volume, and re-enables it. RETURNING yields the id for both
        // the insert and the conflict path.
        cmd.CommandText = """
INSERT INTO sources(root_path,display_name,volume_id,is_drive_root,is_enabled,state) VALUES($p,$n,$v,$d,1,0)
ON CONFLICT(root_path) DO UPDATE SET display_name=excluded.display_name,volume_id=excluded.volume_id,is_enabled=1
RETURNING id;
""";
        cmd.Parameters.AddWithValue("$p", path); cmd.Parameters.AddWithValue("$n", displayName);
        cmd.Parameters.AddWithValue("$v", (object?)volumeId ?? DBNull.Value); cmd.Parameters.AddWithValue("$d", driveRoot ? 1 : 0);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the branch with a count references $c and $u, so they are bound only there. That branch
    /// also stamps last_scan_utc with the current UTC time in round-trip format.
    /// </summary>
    public async Task SetSourceStateAsync(long id, SourceState state, long? indexedCount = null)
    {
        await using var c = Open();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = indexedCount.HasValue
            ? "UPDATE sources SET state=$s,indexed_count=$c,last_scan_utc=$u WHERE id=$id"
            : "UPDATE sources SET state=$s WHERE id=$id";
        cmd.Parameters.AddWithValue("$s", (int)state);
        cmd.Parameters.AddWithValue("$id", id);
        if (indexedCount.HasValue) { cmd.Parameters.AddWithValue("$c", indexedCount.Value); cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O")); }
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SetSourceEnabledAsync(long id, bool enabled)
    {
        await using var c = Open(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE sources SET is_enabled=$e WHERE id=$id"; Add(cmd, "$e", enabled ? 1 : 0); Add(cmd, "$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Resets state to 0, the schema default. The path is stored as given, without the
    /// normalization AddSourceAsync applies. A path already used by another source breaks the
    /// UNIQUE constraint and throws.
    /// </summary>
    public async Task UpdateSourceRootPathAsync(long id, string rootPath)
    {
        await using var c = Open(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE sources SET root_path=$p,state=0 WHERE id=$id"; Add(cmd, "$p", rootPath); Add(cmd, "$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// file_fts has no foreign keys, so its rows must be deleted by hand. This happens before the
    /// source delete because the subquery needs the files rows that the cascade is about to remove.
    /// </summary>
    public async Task RemoveSourceAsync(long id)
    {
        await using var c = Open();
        await using var tx = await c.BeginTransactionAsync();
        if (_ftsAvailable)
        {
            try
            {
                await using var fts = c.CreateCommand();
                fts.Transaction = (SqliteTransaction)tx;
                fts.CommandText = "DELETE FROM file_fts WHERE file_id IN (SELECT id FROM files WHERE source_id=$id);";
                Add(fts, "$id", id);
                await fts.ExecuteNonQueryAsync();
            }
            catch (SqliteException ex) { _logger.Warn("FTS cleanup during source removal skipped: " + ex.Message); }
        }
        // With foreign_keys on, this cascades to files and from them to favorites, file_tags and
        // thumb_cache. Rows in tags stay.
        await using var cmd = c.CreateCommand();
        cmd.Transaction = (SqliteTransaction)tx;
        cmd.CommandText = "DELETE FROM sources WHERE id=$id"; Add(cmd, "$id", id);
        await cmd.ExecuteNonQueryAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// The row is then dropped from QueryFilesAsync and GetCountsAsync, which filter on
    /// is_available=1. A later UpsertFileAsync on the same path sets it back to 1.
    /// </summary>
    public async Task MarkFileUnavailableAsync(long fileId)
    {
        await using var c = Open(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE files SET is_available=0 WHERE id=$id"; Add(cmd, "$id", fileId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs the move detection, the row upsert and the FTS refresh in one transaction, and returns
    /// the row id.
    /// </summary>
    public async Task<long> UpsertFileAsync(FileIndexRecord f)
    {
        await using var c = Open();
        await using var tx = await c.BeginTransactionAsync();
        await using var cmd = c.CreateCommand();
        cmd.Transaction = (SqliteTransaction)tx;
        // A row with the same volume serial and file id but a different path is treated as moved.
        // Its path is rewritten so the upsert below hits it by full_path and keeps its id,
        // together with the favorites, tags and thumbnails keyed on that id. NOT EXISTS skips the
        // rewrite when another row already holds the new path. For example, row 42 at D:\a\x.jpg
        // found at D:\b\x.jpg stays row 42.
        if (!string.IsNullOrWhiteSpace(f.NativeVolumeSerial) && !string.IsNullOrWhiteSpace(f.NativeFileId))
        {
            await using var identityCmd = c.CreateCommand();
            identityCmd.Transaction = (SqliteTransaction)tx;
            identityCmd.CommandText = "UPDATE files SET full_path=$path,relative_path=$rel,source_id=$sid WHERE native_volume_serial=$v AND native_file_id=$fid AND full_path<>$path AND NOT EXISTS(SELECT 1 FROM files z WHERE z.full_path=$path);";
            Add(identityCmd, "$path", f.FullPath); Add(identityCmd, "$rel", f.RelativePath); Add(identityCmd, "$sid", f.SourceId);
            Add(identityCmd, "$v", f.NativeVolumeSerial); Add(identityCmd, "$fid", f.NativeFileId);
            await identityCmd.ExecuteNonQueryAsync();
        }
        // On conflict every column is replaced and is_available is forced to 1, but the row id is
        // kept. RETURNING id yields the id in both the insert and the update case.
        cmd.CommandText = """
INSERT INTO files(source_id,full_path,relative_path,name,name_normalized,extension,category,size_bytes,created_utc,modified_utc,media_date_local,catalog_date_local,date_source,width,height,duration_seconds,frame_rate,camera,lens,video_codec,audio_codec,document_author,page_count,content_text,content_state,is_available,scan_id,last_indexed_utc,native_volume_serial,native_file_id)
VALUES($sid,$path,$rel,$name,$norm,$ext,$cat,$size,$created,$modified,$media,$catalog,$ds,$w,$h,$dur,$fps,$camera,$lens,$vc,$ac,$author,$pages,$preview,$cs,1,$scan,$now,$nvs,$nfi)
ON CONFLICT(full_path) DO UPDATE SET source_id=excluded.source_id,relative_path=excluded.relative_path,name=excluded.name,name_normalized=excluded.name_normalized,extension=excluded.extension,category=excluded.category,size_bytes=excluded.size_bytes,created_utc=excluded.created_utc,modified_utc=excluded.modified_utc,media_date_local=excluded.media_date_local,catalog_date_local=excluded.catalog_date_local,date_source=excluded.date_source,width=excluded.width,height=excluded.height,duration_seconds=excluded.duration_seconds,frame_rate=excluded.frame_rate,camera=excluded.camera,lens=excluded.lens,video_codec=excluded.video_codec,audio_codec=excluded.audio_codec,document_author=excluded.document_author,page_count=excluded.page_count,content_text=excluded.content_text,content_state=excluded.content_state,is_available=1,scan_id=excluded.scan_id,last_indexed_utc=excluded.last_indexed_utc,native_volume_serial=excluded.native_volume_serial,native_file_id=excluded.native_file_id
RETURNING id;
""";
        // name_normalized goes through Normalize so it lines up with normalized search terms.
        // Stored content_text is cut to its first 2000 characters (a 5000-character text keeps
        // 2000), while FTS below indexes the full text. Dates use the round-trip "O" format, and
        // null optional values become DBNull through Add.
        Add(cmd,"$sid",f.SourceId);Add(cmd,"$path",f.FullPath);Add(cmd,"$rel",f.RelativePath);Add(cmd,"$name",f.Name);Add(cmd,"$norm",Normalize(f.Name));Add(cmd,"$ext",f.Extension);Add(cmd,"$cat",(int)f.Category);Add(cmd,"$size",f.SizeBytes);Add(cmd,"$created",f.CreatedUtc.ToString("O"));Add(cmd,"$modified",f.ModifiedUtc.ToString("O"));Add(cmd,"$media",f.MediaDateLocal?.ToString("O"));Add(cmd,"$catalog",f.CatalogDateLocal.ToString("O"));Add(cmd,"$ds",(int)f.DateSource);Add(cmd,"$w",f.Width);Add(cmd,"$h",f.Height);Add(cmd,"$dur",f.DurationSeconds);Add(cmd,"$fps",f.FrameRate);Add(cmd,"$camera",f.Camera);Add(cmd,"$lens",f.Lens);Add(cmd,"$vc",f.VideoCodec);Add(cmd,"$ac",f.AudioCodec);Add(cmd,"$author",f.DocumentAuthor);Add(cmd,"$pages",f.PageCount);Add(cmd,"$preview",f.ContentText is { Length: > 2000 } ? f.ContentText[..2000] : f.ContentText);Add(cmd,"$cs",(int)f.ContentState);Add(cmd,"$scan",f.ScanId);Add(cmd,"$now",DateTime.UtcNow.ToString("O"));Add(cmd,"$nvs",f.NativeVolumeSerial);Add(cmd,"$nfi",f.NativeFileId);
        var id=Convert.ToInt64(await cmd.ExecuteScalarAsync(),CultureInfo.InvariantCulture);
        // file_fts has no unique key on file_id, so a plain insert on a rescan would add a
        // duplicate. Hence the delete comes first. After an error the flag is cleared and the
        // method goes on to commit.
        if(_ftsAvailable){try{await using var fts=c.CreateCommand();fts.Transaction=(SqliteTransaction)tx;fts.CommandText="DELETE FROM file_fts WHERE file_id=$id; INSERT INTO file_fts(file_id,name,content) VALUES($id,$n,$c);";Add(fts,"$id",id);Add(fts,"$n",f.Name);Add(fts,"$c",f.ContentText??"");await fts.ExecuteNonQueryAsync();}catch(SqliteException ex){_ftsAvailable=false;_logger.Warn("FTS5 update disabled after an error. "+ex.Message);}}
        await tx.CommitAsync();return id;
    }

    /// <summary>
    /// SQL's NULL&lt;&gt;x is not true, so rows with a NULL scan_id need the explicit IS NULL to be
    /// hidden. For example, if scan "s2" touched 90 of a source's 100 rows, the other 10 still hold
    /// an older scan id and become unavailable.
    /// </summary>
    public async Task FinalizeScanAsync(long sourceId, string scanId)
    { await using var c=Open();await using var cmd=c.CreateCommand();cmd.CommandText="UPDATE files SET is_available=0 WHERE source_id=$s AND (scan_id IS NULL OR scan_id<>$scan); UPDATE files SET is_available=1 WHERE source_id=$s AND scan_id=$scan;";Add(cmd,"$s",sourceId);Add(cmd,"$scan",scanId);await cmd.ExecuteNonQueryAsync(); }

    /// <summary>
    /// Only available rows are returned. Each clause is ANDed. User values are bound as parameters,
    /// while category numbers and extension lists are fixed text. limit and offset page through the
    /// result.
    /// </summary>
    public async Task<List<CatalogFile>> QueryFilesAsync(AppSection section,FilterState f,int limit=500,int offset=0)
    {
        await using var c=Open();await using var cmd=c.CreateCommand();
        var where=new List<string>{"x.is_available=1"};
        if(section==AppSection.Photos)where.Add("x.category=1"); else if(section==AppSection.Videos)where.Add("x.category=2"); else if(section==AppSection.Documents)where.Add("x.category=3");
        // The LEFT JOIN gives fav.file_id a value only for favorites. The same join supplies
        // added_utc for the FavoriteAdded sort and for IsFavorite.
        if(section==AppSection.Favorites || f.FavoritesOnly)where.Add("fav.file_id IS NOT NULL");
        // This is added on top of the section's category. The Photos section with category 2
        // therefore returns no rows.
        if(f.Category is { } cat)where.Add($"x.category={(int)cat}");
        // Binds one numbered parameter per id. For example, ids {4,7} give "x.source_id IN
        // ($src0,$src1)".
        if(f.SourceIds.Count>0){var names=new List<string>();int i=0;foreach(var id in f.SourceIds){var n=$"$src{i++}";names.Add(n);Add(cmd,n,id);}where.Add("x.source_id IN ("+string.Join(',',names)+")");}
        // From starts at its midnight and is inclusive. The comparison is textual on ISO strings.
        if(f.From is {} from){where.Add("x.catalog_date_local >= $from");Add(cmd,"$from",from.Date.ToString("O"));}
        // Binds midnight of the day after To with <, so every time on the To day itself is
        // included.
        if(f.To is {} to){where.Add("x.catalog_date_local < $to");Add(cmd,"$to",to.Date.AddDays(1).ToString("O"));}
        // The dot is stripped and the text lower-cased, so "PNG" and ".png" both match ".png".
        // "raw", "tiff" and "jpg" expand to fixed sets of extensions.
        if(!string.IsNullOrWhiteSpace(f.Format)){var ext=f.Format.TrimStart('.').ToLowerInvariant();if(ext=="raw")where.Add("x.extension IN ('.dng','.cr2','.nef','.arw')");else if(ext=="tiff")where.Add("x.extension IN ('.tif','.tiff')");else if(ext=="jpg")where.Add("x.extension IN ('.jpg','.jpeg')");else{where.Add("x.extension=$ext");Add(cmd,"$ext","."+ext);}}
        // Applies only in the Photos section. An unlisted label yields "1=1", which filters
        // nothing. Rows with a NULL width or height match none of the three comparisons.
        if(!string.IsNullOrWhiteSpace(f.Orientation)&&section==AppSection.Photos)where.Add(f.Orientation switch{"Горизонтальные"=>"x.width>x.height","Вертикальные"=>"x.height>x.width","Квадратные"=>"x.width=x.height",_=>"1=1"});
        // Buckets are half-open ranges at 60, 300 and 1800 seconds, so exactly 300 s falls in the
        // third bucket. Applies only in the Videos section.
        if(!string.IsNullOrWhiteSpace(f.DurationBucket)&&section==AppSection.Videos)where.Add(f.DurationBucket switch{"<1 мин"=>"x.duration_seconds<60","1–5 мин"=>"x.duration_seconds>=60 AND x.duration_seconds<300","5–30 мин"=>"x.duration_seconds>=300 AND x.duration_seconds<1800",">30 мин"=>"x.duration_seconds>=1800",_=>"1=1"});
        // With FTS, a row matches if its normalized name contains the term or file_fts matches
        // EscapeFts of the raw, unnormalized input. Without FTS, only the name is searched.
        bool hasSearch=!string.IsNullOrWhiteSpace(f.Search);
        // The search term is normalized the same way as name_normalized (NFKC plus upper-case), so
        // "Ｆｏｏ" and "foo" both match "FOO"; a % or _ in it is escaped so it matches only itself.
        // $qexact and $qprefix are bound here even though they are read only in the default sort,
        // because the parameter names appear in ORDER BY only when hasSearch is true.
        if(hasSearch){var q=Normalize(f.Search);if(_ftsAvailable){where.Add("(x.name_normalized LIKE $q ESCAPE '\\' OR x.id IN (SELECT file_id FROM file_fts WHERE file_fts MATCH $fts))");Add(cmd,"$fts",EscapeFts(f.Search));}else where.Add("x.name_normalized LIKE $q ESCAPE '\\'");var like=q.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_");Add(cmd,"$q","%"+like+"%");Add(cmd,"$qexact",q);Add(cmd,"$qprefix",like+"%");}
        // Every mode ends on id, so ties have a fixed order and offset paging does not skip or
        // repeat rows. With a search, the default ranks by match kind: searching "cat" puts "CAT"
        // at 0, "CATS.JPG" at 1, "BOBCAT.JPG" at 2 and a content-only FTS hit at 3. SQLite sorts
        // NULL lowest, so files without a duration come last under Duration.
        var order=f.Sort switch{SortMode.DateOldest=>"x.catalog_date_local ASC,x.id ASC",SortMode.NameAsc=>"x.name_normalized ASC,x.id ASC",SortMode.NameDesc=>"x.name_normalized DESC,x.id DESC",SortMode.SizeDesc=>"x.size_bytes DESC,x.id DESC",SortMode.SizeAsc=>"x.size_bytes ASC,x.id ASC",SortMode.Type=>"x.category ASC,x.extension ASC,x.id DESC",SortMode.Duration=>"x.duration_seconds DESC,x.id DESC",SortMode.FavoriteAdded=>"fav.added_utc DESC,x.id DESC",_=>hasSearch?"CASE WHEN x.name_normalized=$qexact THEN 0 WHEN x.name_normalized LIKE $qprefix ESCAPE '\\' THEN 1 WHEN x.name_normalized LIKE $q ESCAPE '\\' THEN 2 ELSE 3 END,x.catalog_date_local DESC,x.id DESC":"x.catalog_date_local DESC,x.id DESC"};
        // The column order must match the ordinals in ReadFile, 0 to 24. Only the where list and
        // order text are interpolated, and both are built from fixed strings in this method.
        cmd.CommandText=$"SELECT x.id,x.source_id,x.full_path,x.relative_path,x.name,x.extension,x.category,x.size_bytes,x.created_utc,x.modified_utc,x.catalog_date_local,x.date_source,x.width,x.height,x.duration_seconds,x.frame_rate,x.camera,x.lens,x.video_codec,x.audio_codec,x.document_author,x.page_count,substr(x.content_text,1,2000),x.is_available,fav.added_utc\nFROM files x LEFT JOIN favorites fav ON fav.file_id=x.id WHERE {string.Join(" AND ",where)} ORDER BY {order} LIMIT $lim OFFSET $off;";
        Add(cmd,"$lim",limit);Add(cmd,"$off",offset);
        var list=new List<CatalogFile>();await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(ReadFile(r));return list;
    }

    /// <summary>
    /// SUM over zero rows returns NULL, hence COALESCE to 0. The favorites count includes only
    /// favorites whose file is available.
    /// </summary>
    public async Task<(long all,long photos,long videos,long docs,long favorites)> GetCountsAsync()
    {
        await using var c=Open();await using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT COUNT(*),COALESCE(SUM(CASE WHEN category=1 THEN 1 ELSE 0 END),0),COALESCE(SUM(CASE WHEN category=2 THEN 1 ELSE 0 END),0),COALESCE(SUM(CASE WHEN category=3 THEN 1 ELSE 0 END),0),(SELECT COUNT(*) FROM favorites f JOIN files xf ON xf.id=f.file_id WHERE xf.is_available=1) FROM files WHERE is_available=1;";
        await using var r=await cmd.ExecuteReaderAsync();
        if(!await r.ReadAsync())return(0,0,0,0,0);return(r.GetInt64(0),r.GetInt64(1),r.GetInt64(2),r.GetInt64(3),r.GetInt64(4));
    }

    /// <summary>
    /// Rewrites catalog_date_local for every row in one transaction. strftime with 'localtime'
    /// turns the stored UTC into a local time without an offset. In the default strategy, a row
    /// with no media date but a created time takes the converted created time and date_source 2.
    /// </summary>
    public async Task RecalculateCatalogDatesAsync(DateStrategy strategy)
    {
        await using var c=Open();await using var tx=await c.BeginTransactionAsync();await using var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction)tx;
        cmd.CommandText=strategy switch{DateStrategy.Created=>"UPDATE files SET catalog_date_local=strftime('%Y-%m-%dT%H:%M:%f',created_utc,'localtime'),date_source=2;",DateStrategy.Modified=>"UPDATE files SET catalog_date_local=strftime('%Y-%m-%dT%H:%M:%f',modified_utc,'localtime'),date_source=3;",_=>"UPDATE files SET catalog_date_local=COALESCE(media_date_local,strftime('%Y-%m-%dT%H:%M:%f',created_utc,'localtime'),strftime('%Y-%m-%dT%H:%M:%f',modified_utc,'localtime')),date_source=CASE WHEN media_date_local IS NOT NULL THEN 0 WHEN created_utc IS NOT NULL THEN 2 ELSE 3 END;"};
        await cmd.ExecuteNonQueryAsync();await tx.CommitAsync();
    }

    /// <summary>
    /// INSERT OR REPLACE refreshes added_utc on an existing favorite, which moves it to the top of
    /// the FavoriteAdded sort. With foreign keys on, favoriting an unknown file id fails.
    /// </summary>
    public async Task SetFavoriteAsync(long fileId,bool value)
    {
        await using var c=Open();await using var cmd=c.CreateCommand();
        cmd.CommandText=value?"INSERT OR REPLACE INTO favorites(file_id,added_utc) VALUES($id,$u)":"DELETE FROM favorites WHERE file_id=$id";
        Add(cmd,"$id",fileId);if(value)Add(cmd,"$u",DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<string>> GetTagsAsync(long fileId)
    {
        var list=new List<string>();await using var c=Open();await using var cmd=c.CreateCommand();cmd.CommandText="SELECT t.name FROM tags t JOIN file_tags ft ON ft.tag_id=t.id WHERE ft.file_id=$id ORDER BY t.name";Add(cmd,"$id",fileId);await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(r.GetString(0));return list;
    }

    /// <summary>
    /// An empty name or one longer than 64 characters after trimming is dropped silently. Both
    /// inserts are OR IGNORE, so repeating a call changes nothing. Because of NOCASE, " Beach "
    /// links to an existing "beach" and keeps that spelling.
    /// </summary>
    public async Task AddTagAsync(long fileId,string name)
    {
        name=name.Trim();if(string.IsNullOrWhiteSpace(name)||name.Length>64)return;await using var c=Open();await using var tx=await c.BeginTransactionAsync();
        await using(var cmd=c.CreateCommand()){cmd.Transaction=(SqliteTransaction)tx;cmd.CommandText="INSERT OR IGNORE INTO tags(name) VALUES($n)";Add(cmd,"$n",name);await cmd.ExecuteNonQueryAsync();}
        await using(var cmd=c.CreateCommand()){cmd.Transaction=(SqliteTransaction)tx;cmd.CommandText="INSERT OR IGNORE INTO file_tags(file_id,tag_id) SELECT $f,id FROM tags WHERE name=$n COLLATE NOCASE";Add(cmd,"$f",fileId);Add(cmd,"$n",name);await cmd.ExecuteNonQueryAsync();}
        await tx.CommitAsync();
    }

    /// <summary>
    /// After unlinking, the second statement deletes every tag that no file uses, not only the one
    /// named here.
    /// </summary>
    public async Task RemoveTagAsync(long fileId,string name)
    {
        await using var c=Open();await using var tx=await c.BeginTransactionAsync();
        await using(var cmd=c.CreateCommand()){cmd.Transaction=(SqliteTransaction)tx;cmd.CommandText="DELETE FROM file_tags WHERE file_id=$f AND tag_id IN (SELECT id FROM tags WHERE name=$n COLLATE NOCASE)";Add(cmd,"$f",fileId);Add(cmd,"$n",name);await cmd.ExecuteNonQueryAsync();}
        await using(var cmd=c.CreateCommand()){cmd.Transaction=(SqliteTransaction)tx;cmd.CommandText="DELETE FROM tags WHERE NOT EXISTS(SELECT 1 FROM file_tags WHERE file_tags.tag_id=tags.id)";await cmd.ExecuteNonQueryAsync();}
        await tx.CommitAsync();
    }

    /// <summary>
    /// Parsing with RoundtripKind returns the stored "O" strings with their original DateTimeKind.
    /// A row counts as a favorite when column 24, added_utc from the LEFT JOIN, is not NULL.
    /// </summary>
    private static CatalogFile ReadFile(SqliteDataReader r)=>new(){Id=r.GetInt64(0),SourceId=r.GetInt64(1),FullPath=r.GetString(2),RelativePath=r.GetString(3),Name=r.GetString(4),Extension=r.GetString(5),Category=(FileCategory)r.GetInt32(6),SizeBytes=r.GetInt64(7),CreatedUtc=DateTime.Parse(r.GetString(8),null,DateTimeStyles.RoundtripKind),ModifiedUtc=DateTime.Parse(r.GetString(9),null,DateTimeStyles.RoundtripKind),CatalogDateLocal=DateTime.Parse(r.GetString(10),null,DateTimeStyles.RoundtripKind),DateSource=(DateSourceKind)r.GetInt32(11),Width=NullableInt(r,12),Height=NullableInt(r,13),DurationSeconds=NullableDouble(r,14),FrameRate=NullableDouble(r,15),Camera=NullableString(r,16),Lens=NullableString(r,17),VideoCodec=NullableString(r,18),AudioCodec=NullableString(r,19),DocumentAuthor=NullableString(r,20),PageCount=NullableInt(r,21),ContentSnippet=NullableString(r,22),IsAvailable=r.GetInt32(23)!=0,IsFavorite=!r.IsDBNull(24),FavoriteAddedUtc=r.IsDBNull(24)?null:DateTime.Parse(r.GetString(24),null,DateTimeStyles.RoundtripKind)};
    private static int? NullableInt(SqliteDataReader r,int i)=>r.IsDBNull(i)?null:r.GetInt32(i); private static double? NullableDouble(SqliteDataReader r,int i)=>r.IsDBNull(i)?null:r.GetDouble(i); private static string? NullableString(SqliteDataReader r,int i)=>r.IsDBNull(i)?null:r.GetString(i);
    /// <summary>
    /// Turns a C# null into DBNull.Value so the parameter binds as SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand cmd,string name,object? value)=>cmd.Parameters.AddWithValue(name,value??DBNull.Value);
    /// <summary>
    /// NFKC folds compatibility forms such as full-width letters to their plain forms, then
    /// upper-cases them. Stored names and search terms both pass through this, so any change here
    /// needs the stored name_normalized values rebuilt.
    /// </summary>
    public static string Normalize(string s)=>s.Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
    /// <summary>
    /// Splits on whitespace, doubles inner quotes and wraps each term as a quoted prefix, ANDing
    /// them. For example, "red car" becomes "red"* AND "car"*, and the quoting makes words like OR
    /// or NEAR plain text. Input with no terms yields "".
    /// </summary>
    private static string EscapeFts(string q){var terms=q.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Replace("\"","\"\"")).Where(x=>x.Length>0).Select(x=>"\""+x+"\"*");var r=string.Join(" AND ",terms);return string.IsNullOrWhiteSpace(r)?"\"\"":r;}
}
