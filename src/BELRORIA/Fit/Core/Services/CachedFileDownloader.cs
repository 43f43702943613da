/*
 * Downloads files by id into a cache directory under the database path and records per-id metadata
 * (cached filename, millisecond timestamp, ETag) in a JSON file that is loaded at construction and
 * rewritten after each change. DownloadFileGet joins concurrent calls for one id onto a single
 * TaskCompletionSource, so only the first caller does the work and every caller gets the same
 * path, null or exception. An id that failed within the retry window returns null; a fresh,
 * non-empty cached file is returned without any request. Otherwise a GET is sent with
 * If-None-Match when an ETag is known: a 304 reuses the file, and any other response has its body
 * written to disk. Download errors fall back to a known cached file if one exists. _cacheFileLock
 * guards the metadata and its file, while _runningDownloads and _lastFailures each use their own
 * lock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Services
{
    public class CachedFileDownloader
    {
        /// <summary>
        /// Both names are resolved relative to GetDatabasePath: the metadata file sits directly in
        /// it and the downloaded files sit in the subdirectory.
        /// </summary>
        private const string CACHE_META_FILE = "cacheddownloadfiles.json";
        private const string CACHED_FILE_SUBDIR = "cachedfiles";

        private ILogger _logger;
        private IBelroriaApiService _api;
        private IPathProvider _pathProvider;
        private IJsonSerializer _serializer;
        private IWebRequestor _requestor;

        private object _cacheFileLock = new object();

        /// <summary>
        /// Keyed by file id; LoadCacheMeta replaces the whole object, and every read or write of it
        /// happens under _cacheFileLock.
        /// </summary>
        private CachedFileList _cachedFileList = new CachedFileList();
        /// <summary>
        /// Local time of the last failed attempt per id; DownloadFileGet returns null while less
        /// than skipFailureRetrySeconds has passed since that time.
        /// </summary>
        private Dictionary<string, DateTime> _lastFailures = new Dictionary<string, DateTime>();
        /// <summary>
        /// Holds one entry per id while a download is in flight; later callers for the same id
        /// await this source instead of starting another download.
        /// </summary>
        private Dictionary<string, TaskCompletionSource<string>> _runningDownloads = new Dictionary<string, TaskCompletionSource<string>>();

        public CachedFileDownloader(ILogger<CachedFileDownloader> logger, IWebRequestor requestor, IPathProvider pathProvider, IJsonSerializer serializer)
        {
            _logger = logger;
            _requestor = requestor;
            _pathProvider = pathProvider;
            _serializer = serializer;

            // Loaded synchronously so the first download call already sees the entries saved by an
            // earlier run.
            LoadCacheMeta();
        }
        /// <summary>
        /// Downloads (or finds cached) the app's resource for the feature and returns its local path.
        /// </summary>
        public Task<string> TryDownloadAppResource(PlatformFlatWidgetApp flatApp, WidgetAppFeatureType featureType)
        {
            if (!flatApp.TryGetResource(featureType, out PlatformFlatWidgetAppResource resource))
                throw new FileNotFoundException($"Widget app {flatApp.App?.WidgetAppID} has no {featureType} resource");
            // The cache id joins app id, app version and resource id, so a new app version gets
            // its own entry and is downloaded separately; for example app 7, version 3, resource
            // 12 gives "7.3.12".
            return DownloadFileGet($"{flatApp.App.WidgetAppID}.{flatApp.App.AppVersion}.{resource.WidgetAppResourceID}", resource.Url);
        }

        private void SaveCacheMeta()
        {
            lock (_cacheFileLock)
            {
                // Callers often already hold _cacheFileLock; Monitor locks are reentrant on the
                // same thread, so this nested lock does not block.
                string cachedMetaFile = Path.Combine(_pathProvider.GetDatabasePath(), CACHE_META_FILE);
                try
                {
                    if (_cachedFileList != null)
                    {
                        File.WriteAllText(cachedMetaFile, _serializer.SerializeObject(_cachedFileList));
                    }
                }catch(Exception e)
                {
                    // Save errors are only logged, so the in-memory list stays in use even when
                    // the file could not be written.
                    _logger.LogError(e, "Exception trying to save cache metadata");
                }
            }
        }
        private void LoadCacheMeta()
        {
            lock (_cacheFileLock)
            {
                string cachedMetaFile = Path.Combine(_pathProvider.GetDatabasePath(), CACHE_META_FILE);

                // A missing or unreadable metadata file leaves an empty list, so each id is
                // treated as never downloaded.
                if (!File.Exists(cachedMetaFile))
                {
                    _cachedFileList = new CachedFileList();
                }
                else
                {
                    try
                    {
                        _cachedFileList = _serializer.DeserializeObject<CachedFileList>(File.ReadAllText(cachedMetaFile));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Exception loading cached file metadata!");
                        _cachedFileList = new CachedFileList();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the local path of the cached file. It returns null while inside the failure
        /// window, and throws BelroriaApiException when the download fails and no cached file is
        /// known. The default max age is 30*24*60*60 = 2,592,000 s, which is 30 days.
        /// </summary>
        public async Task<String> DownloadFileGet(String fileId, String uri, int maxCacheAgeSeconds = 30 * 24 * 60 * 60, int skipFailureRetrySeconds = 60)
        {
            TaskCompletionSource<string> tcs = null;
            bool isNewTask = false;
            //shortcircuit multiple file download calls
            lock (_runningDownloads) 
            {
                if (_runningDownloads.TryGetValue(fileId, out tcs))
                {
                    isNewTask = false;
                }
                else
                {
                    tcs = new TaskCompletionSource<string>();
                    _runningDownloads.Add(fileId, tcs);
                    isNewTask = true;
                }
            }
            //if we arent the downloader thread for this fileid, wait for the downloaded to complete its work then return the results

            if (!isNewTask)
            {
                // Joining callers return whatever the first caller's download produced, including
                // null or a rethrown exception; only the first caller removes the
                // _runningDownloads entry.
                return await tcs.Task;
            }

            //see if we failed recently
            lock (_lastFailures)
            {
                if (_lastFailures.TryGetValue(fileId, out var lastFail))
                {
                    var timeSinceLastFailure = DateTime.Now - lastFail;
                    // For example, a failure at 10:00:00 with the default 60 s window makes a call
                    // at 10:00:45 (45 < 60) return null, while a call at 10:01:05 (65 s) downloads
                    // again.
                    if (timeSinceLastFailure.TotalSeconds < skipFailureRetrySeconds)
                    {
                        //if this file downloader has failed recently, exit with no results.
                        lock (_runningDownloads)
                        {
                            // The entry is removed before completing the source, so a later call
                            // starts fresh while callers that already joined receive the null.
                            _runningDownloads.Remove(fileId);
                        }
                        tcs.SetResult(null);
                        return null;
                    }
                }
            }

            // The download runs on the thread pool; its result or exception reaches tcs through
            // the continuation below, and the caller then reads it from tcs.
            await Task.Run<string>(async () => {
                // Starts false, so any exception path counts as a failure in the finally block;
                // only paths that produce a file path set it true.
                bool clearFailStamp = false;
                try
                {
                    CachedFileMetadata fileMeta = null;
                    lock (_cacheFileLock)
                    {
                        //try to get existing filemeta if exists, verify actual file of cache metadata exists
                        if (_cachedFileList.TryGetValue(fileId, out fileMeta))
                        {
                            string cachedFilePath = Path.Combine(_pathProvider.GetDatabasePath(), CACHED_FILE_SUBDIR, fileMeta.CachedFilename);
                            bool revalidateCachedFile = false;
                            if (File.Exists(cachedFilePath))
                            {
                                //also check the cached file is not 0 length
                                var fi = new FileInfo(cachedFilePath);
                                // A zero-length file is handled like a missing one: its entry is
                                // dropped and the file is fully downloaded again.
                                if (fi.Length > 0)
                                {
                                    //see if cache file list entry is still valid by age, if it is, return it.
                                    if (((DateUtils.SysMillis() - fileMeta.Timestamp)/1000) < maxCacheAgeSeconds)
                                    {
                                        clearFailStamp = true;
                                        return cachedFilePath;
                                    }
                                    else
                                    {
                                        // A stale but present file keeps its metadata, so its ETag
                                        // is sent and a 304 can refresh the entry without
                                        // downloading the body again.
                                        revalidateCachedFile = true;
                                    }
                                }
                            }
                            
                            if(!revalidateCachedFile){
                                // Clearing fileMeta means no ETag is sent and the outer catch has
                                // no file to fall back on if the new download fails.
                                fileMeta = null;
                                //remove cached meta entry and attempt to redownload
                                _logger.LogWarning("cache file id " + fileId + " cache file didn't exist even though it had a metadata entry.");
                                _cachedFileList.Remove(fileId);
                                SaveCacheMeta();
                            }
                        }
                    }

                    //download the file
                    Dictionary<String, String> requestHeaders = new Dictionary<String, String>();
                    // An If-None-Match header is only sent when metadata with a stored ETag
                    // survived the checks above.
                    if (!String.IsNullOrWhiteSpace(fileMeta?.ETag))
                    {
                        requestHeaders.Add("if-none-match", fileMeta.ETag);
                    }
                    try
                    {
                        var response = await _requestor.Get(uri, requestHeaders,true);
                        // A 304 means the server copy still matches the stored ETag; only the
                        // timestamp is updated, which restarts the max-age window.
                        if (response.Code == 304)
                        {
                            //etag matched, we can use the file we have, update the timestamp in the cache metadata
                            if (fileMeta == null)
                            {
                                // A 304 without metadata cannot be served; this throw lands in the
                                // catch below, which, with fileMeta null, raises
                                // BelroriaApiException and records a failure.
                                clearFailStamp = false;
                                throw new Exception("Got a 304 however there was no file meta");
                            }

                            fileMeta.Timestamp = DateUtils.SysMillis();
                            lock (_cacheFileLock)
                            {
                                _cachedFileList[fileId] = fileMeta;
                                SaveCacheMeta();
                            }
                            clearFailStamp = true;
                            return Path.Combine(_pathProvider.GetDatabasePath(), CACHED_FILE_SUBDIR, fileMeta.CachedFilename);
                        }
                        //otherwise we need to save the file
                        string fName = fileMeta?.CachedFilename??Guid.NewGuid().ToString();
                        string subDir = Path.Combine(_pathProvider.GetDatabasePath(), CACHED_FILE_SUBDIR);
                        if (!Directory.Exists(subDir))
                        {
                            Directory.CreateDirectory(subDir);
                        }
                        string fullFilename = Path.Combine(subDir, fName);

                        using (response.ResponseStream)
                        {
                            string etag = null;
                            // When the response has no ETag header, the stored ETag becomes null
                            // and the next revalidation sends no If-None-Match.
                            if (!(response.ResponseHeaders?.TryGetValue("ETag", out etag) ?? false))
                            {
                                etag = null;
                            }
                            FileStream fs = null;
                            try
                            {
                                //we reuse the old filename if present by default, but create a new file if its locked(from a previous running app copy)
                                fs = File.Open(fullFilename, FileMode.Create);
                            }catch(IOException ioe)
                            {
                                _logger.LogWarning(ioe, "Couldn't write file for fileid " + fileId + ", will try creating a new one");
                                fs?.Dispose();
                                fs = null;
                            }
                            // If this second open also fails, the exception goes to the outer
                            // catch like any other download error.
                            if (fs == null)
                            {
                                fName = Guid.NewGuid().ToString();
                                fullFilename = Path.Combine(subDir, fName);
                                fs = File.Open(fullFilename, FileMode.Create);
                            }
                            try
                            {
                                await response.ResponseStream.CopyToAsync(fs);
                            }catch
                            {
                                // The old cached file was already truncated, so it is no longer usable.
                                lock (_cacheFileLock)
                                {
                                    _cachedFileList.Remove(fileId);
                                    SaveCacheMeta();
                                }
                                // Clearing fileMeta stops the outer catch from returning the
                                // truncated file, so it throws BelroriaApiException instead.
                                fileMeta = null;
                                throw;
                            }finally
                            {
                                fs?.Close();
                                fs?.Dispose();
                                fs = null;
                            }
                            if(fileMeta == null)
                            {
                                // First download of this id; otherwise the existing metadata
                                // object is updated in place with the new name, time and ETag.
                                fileMeta = new CachedFileMetadata();
                            }
                            fileMeta.Timestamp = DateUtils.SysMillis();
                            // The name may differ from the previous one when the GUID fallback was
                            // used; from then on only the new file is referenced.
                            fileMeta.CachedFilename = fName;
                            fileMeta.ETag = etag;
                            lock (_cacheFileLock) {
                                if (!_cachedFileList.ContainsKey(fileId))
                                {
                                    _cachedFileList.Add(fileId, fileMeta);
                                }
                                else
                                {
                                    _cachedFileList[fileId] = fileMeta;
                                }
                                SaveCacheMeta();
                            }
                            clearFailStamp = true;
                            return fullFilename;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Exception trying to download file id " + fileId + " from uri " + uri);
                        //on exception, if we have a local file, return it, otherwise rethrow.
                        if (!String.IsNullOrWhiteSpace(fileMeta?.CachedFilename))
                        {
                            clearFailStamp = true;
                            return Path.Combine(_pathProvider.GetDatabasePath(), CACHED_FILE_SUBDIR, fileMeta.CachedFilename);
                        }
                        clearFailStamp = false;
                        // The exception reaches tcs through the continuation, so the first caller
                        // and every joined caller receive it.
                        throw new BelroriaApiException("Unable to download file!", e);
                    }
                }finally
                {
                    // Runs on every exit path: a success clears any stored failure time, and a
                    // failure stamps the current time, which opens a new retry window.
                    lock (_lastFailures)
                    {
                        bool alreadyPresent = _lastFailures.ContainsKey(fileId);
                        if (clearFailStamp && alreadyPresent)
                        {
                            _lastFailures.Remove(fileId);
                        }
                        else if (!clearFailStamp)
                        {
                            if (alreadyPresent)
                            {
                                _lastFailures[fileId] = DateTime.Now;
                            }
                            else
                            {
                                _lastFailures.Add(fileId, DateTime.Now);
                            }
                        }
                    }
                }
            }).ContinueWith((Task<string> result) =>
            {
                // The continuation is the only place tcs is completed on the download path, so it
                // is completed exactly once with either a path or an exception.
                try
                {
                    // GetResult on a faulted task rethrows the original exception, so the failure
                    // is passed to tcs and every waiter sees it.
                    tcs.SetResult(result.GetAwaiter().GetResult());
                }catch(Exception e)
                {
                    tcs.SetException(e);
                }
            });

            string file;
            try
            {
                // The first caller awaits the same source as joined callers; after it finishes,
                // the entry is removed whether a result or an exception came back, so the next
                // call checks the cache or downloads again.
                file = await tcs.Task;
            }
            finally
            {
                //cleanup if we were the new task
                lock (_runningDownloads)
                {
                    _runningDownloads.Remove(fileId);
                }
            }
            return file;
        }
        /// <summary>
        /// Unknown ids return without doing anything; the entry is removed under the lock, and the
        /// file is deleted afterwards outside it, with delete errors only logged.
        /// </summary>
        public void RemoveCachedFile(String fileId)
        {
            CachedFileMetadata meta = null;
            lock (_cacheFileLock)
            {
                if (!_cachedFileList.TryGetValue(fileId, out meta))
                {
                    return;
                }
                _cachedFileList.Remove(fileId);
            }
            if (!String.IsNullOrWhiteSpace(meta?.CachedFilename))
            {
                string cachedFilePath = Path.Combine(_pathProvider.GetDatabasePath(), CACHED_FILE_SUBDIR, meta.CachedFilename);
                try
                {
                    if (File.Exists(cachedFilePath))
                    {
                        File.Delete(cachedFilePath);
                    }
                }catch(Exception e)
                {
                    _logger.LogError(e, "Exception trying to delete file id " + fileId + " at path " + cachedFilePath);
                }
            }
        }
    }
}
