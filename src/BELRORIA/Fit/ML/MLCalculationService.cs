/*
 * Extends the base ML calculator by deciding which model file feeds its predictor and by routing
 * the base class's log output into an ILogger. Construction loads the model embedded in the base
 * assembly by first writing it to a temp file. SetGameDocument starts a background update that
 * runs at most one at a time under a single-slot semaphore. The update asks the data provider for
 * a game-specific model, then for a default one, downloads the result into the database folder
 * under its hash and loads it, falling back to the embedded model when any step yields nothing. A
 * load swaps Config, the predictor and Mapper together under the inherited predictor lock and
 * restores the previous three if the new model fails.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.ML.Core;

namespace BELRORIA.Fit.ML
{
    public sealed class MLCalculationService : BaseMLCalculator, ICalculationService
    {
        /// <summary>
        /// Dependencies; the public constructor sets all of them, while the internal constructor
        /// leaves everything but the logger and predictor provider null.
        /// </summary>
        IBelroriaApiService _apiService;
        IPathProvider _pathProvider;
        IRuntimeManager _runtimeManager;
        IDataProvider _dataProvider;
        IPredictorProvider _predictorProvider;
        IExternalDeviceProvider _hrm;

        private ILogger _logger;
        /// <summary>
        /// Starts as a random GUID so it can match no real model name, which lets the first
        /// LoadPredictor call proceed; after a default load it becomes null.
        /// </summary>
        string _currentModel = Guid.NewGuid().ToString();
        /// <summary>
        /// Stub values keep these fields non-null before SetBioData or SetGameDocument is called.
        /// </summary>
        BioData _bioData = BioData.Stub;
        GameDocument _gameDoc = GameDocument.Stub;
        /// <summary>
        /// One slot, so overlapping TryUpdateModel runs queue up instead of loading models
        /// concurrently.
        /// </summary>
        SemaphoreSlim _modelUpdateMutex = new SemaphoreSlim(1, 1);

        /// <summary>
        /// LoadPredictor runs last because it needs _logger and _pathProvider to be assigned
        /// already.
        /// </summary>
        public MLCalculationService(ILogger<MLCalculationService> logger, IBelroriaApiService apiService, IPathProvider pathProvider,
            IRuntimeManager runtimeManager, IDataProvider dataProvider, IPredictorProvider predictorProvider, IExternalDeviceProvider hrm) : base(predictorProvider, true)
        {
            _hrm = hrm;
            _logger = logger;
            SetBaseLogger(logger);
            _apiService = apiService;
            _pathProvider = pathProvider;
            _runtimeManager = runtimeManager;
            _dataProvider = dataProvider;
            _predictorProvider = predictorProvider;
            LoadPredictor();
        }

        /// <summary>
        /// Because _pathProvider stays null here, only the default load through the system temp
        /// path works; named models resolve through GetModelFile, which needs it.
        /// </summary>
        internal MLCalculationService(ILogger<MLCalculationService> logger, BELRORIA.ML.Core.ModelConfig config, IPredictorProvider predictorProvider) : base(config, predictorProvider)
        {
            _logger = logger;
            _predictorProvider = predictorProvider;
            SetBaseLogger(logger);
            LoadPredictor();
        }

        /// <summary>
        /// Maps each BELRORIALogLevel to the matching ILogger call; the exception is forwarded only
        /// for Critical, Warning and Error, and any level not listed is dropped.
        /// </summary>
        void SetBaseLogger(ILogger logger)
        {
            SetLogSink((level, msg, ex) =>
            {
                switch (level)
                {
                    case BELRORIA.Fit.Core.Models.BELRORIALogLevel.Critical:
                        if (ex != null)
                        {
                            logger.LogCritical(ex, msg);
                        }
                        else
                        {
                            logger.LogCritical(msg);
                        }

                        break;
                    case BELRORIA.Fit.Core.Models.BELRORIALogLevel.Debug:
                        logger.LogDebug(msg);
                        break;
                    case BELRORIA.Fit.Core.Models.BELRORIALogLevel.Trace:
                        logger.LogTrace(msg);
                        break;
                    case BELRORIA.Fit.Core.Models.BELRORIALogLevel.Warning:
                        if (ex != null)
                        {
                            logger.LogWarning(ex, msg);
                        }
                        else
                        {
                            logger.LogWarning(msg);
                        }

                        break;
                    case BELRORIA.Fit.Core.Models.BELRORIALogLevel.Error:
                        if (ex != null)
                        {
                            logger.LogError(ex, msg);
                        }
                        else
                        {
                            logger.LogError(msg);
                        }
                        break;
                    case BELRORIA.Fit.Core.Models.BELRORIALogLevel.Information:
                        logger.LogInformation(msg);
                        break;
                }
            });
        }

        /// <summary>
        /// When true, TryUpdateModel returns at once, so SetGameDocument only stores the document.
        /// </summary>
        internal bool SkipModelLoad { get; set; }

        /// <summary>
        /// Picks a source: no arguments means the embedded resource, a modelName means its hashed
        /// file in the database folder, and absolutePath alone means that file. Returns true only
        /// when a new model is installed; it returns false when the request is skipped, when a
        /// missing file falls back to the default, or when a load is rolled back, and it rethrows
        /// anything else.
        /// </summary>
        internal override bool LoadPredictor(string modelName = null, string absolutePath = null)
        {
            bool failed = false;
            string modelFile = null;
            try
            {

                // An absolutePath always forces a reload; otherwise, after a default load
                // (_currentModel null), another call with no arguments returns false here without
                // rewriting the temp file.
                if (_currentModel == modelName && absolutePath == null) return false;

                if (modelName == null && absolutePath == null)
                {
                    // Write out internal model to temp dir so we can load it with our provider
                    string resourceName = $"BELRORIA.Core.ML.ML.model";
                    // Fixed file name, so each default load overwrites the same temp file through
                    // FileMode.Create.
                    modelFile = Path.Combine(_pathProvider?.GetTempPath() ?? Path.GetTempPath(), "ML.model");
                    try
                    {
                        // GetManifestResourceStream returns null for a missing resource, so CopyTo
                        // then throws; that exception is logged and rethrown.
                        using (Stream resource = Assembly.GetAssembly(typeof(BaseMLCalculator)).GetManifestResourceStream(resourceName))
                        using (FileStream fs = File.Open(modelFile, FileMode.Create, FileAccess.Write, FileShare.Write))
                        {
                            resource.CopyTo(fs);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception trying to write out ML model temp file");
                        throw;
                    }
                    _logger.LogInformation("Using default ML model");

                }
                else
                {
                    if (modelName != null)
                    {
                        modelFile = GetModelFile(modelName);
                    }
                    else if (absolutePath != null)
                    {
                        modelFile = absolutePath;
                    }

                    // A missing file loads the embedded model instead, but this call still returns
                    // false; the recursive call has no arguments and never reaches this branch, so
                    // it cannot loop.
                    if (!File.Exists(modelFile))
                    {
                        _logger.LogError($"Requested model file {modelName} did not exist, falling back to default");
                        LoadPredictor();
                        return false;
                    }
                    _logger.LogInformation($"Will attempt to load ML model {modelName}");

                }

                // The same open stream goes to ModelConfig.FromStream and then to
                // CreateFromRawModelStream, so the provider reads from wherever the config parse
                // left the position.
                using (FileStream model = File.OpenRead(modelFile))
                {
                    lock (_predictorMutex)
                    {
                        // Snapshot of the current trio, restored if any step below throws.
                        var currentConfig = Config;
                        var currentPred = _predictor;
                        var currentMapper = Mapper;
                        // Becomes true only after all three fields are replaced; a rollback reruns
                        // MakeAveragers only then, because before that point the averagers were
                        // never rebuilt for the new config.
                        bool isAssigned = false;
                        try
                        {
                            Config = BELRORIA.ML.Core.ModelConfig.FromStream(model);
                            _predictor = _predictorProvider.CreateFromRawModelStream(model);
                            Mapper = new MLMapper(Config);
                            isAssigned = true;
                            MakeAveragers();
                            _logger.LogInformation($"ML model {modelName} loaded.");
                            // If we loaded this model successfully, save its name so we don't just go right ahead and do it again
                            _currentModel = modelName;
                            return true;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"ML Model {modelName} failed to load");
                            failed = true;
                            Config = currentConfig;
                            _predictor = currentPred;
                            Mapper = currentMapper;
                            if (isAssigned)
                            {
                                MakeAveragers();
                            }
                            return false;

                        }
                        finally
                        {
                            // Runs inside the lock after both the success and the rollback paths.
                            GC.Collect();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows; when a name or path was given and the failed flag is set, it
                // first tries to delete the file, and a delete error is logged but does not
                // replace the original exception.
                _logger.LogError(ex, $"Failed to load ML model");
                if ((modelName != null || absolutePath != null) && failed)
                {
                    _logger.LogWarning($"Attempting to delete model {modelFile} because it failed to load");
                    try
                    {
                        File.Delete(modelFile);
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, $"Failed to delete bad model file {modelFile}");
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Stores the record, then passes it to the base with defaults for missing fields: Age null
        /// becomes 25 and Sex null becomes 2, so a record with neither gives (weight, 25, height,
        /// 2, RHR).
        /// </summary>
        public void SetBioData(BioData bioData)
        {
            _bioData = bioData;
            SetBioData(_bioData.WeightKG, bioData.Age ?? 25, bioData.HeightCM, bioData.Sex ?? 2, bioData.GetRHR());
        }

        /// <summary>
        /// Reads the device provider's last sample; under the internal constructor _hrm is null.
        /// </summary>
        protected override HrmResult GetHRM()
        {
            return _hrm.LastHeartRateSample;
        }

        /// <summary>
        /// Explicit interface event that forwards add and remove to the inherited CalcHRChanged, so
        /// subscribers through ICalculationService attach to the same event.
        /// </summary>
        event EventHandler<float> ICalculationService.CalcHRChanged
        {
            add => CalcHRChanged += value;
            remove => CalcHRChanged -= value;
        }

        /// <summary>
        /// Returns before any model change; the update runs in the background.
        /// </summary>
        public void SetGameDocument(GameDocument gameDoc)
        {
            _gameDoc = gameDoc;
            TryUpdateModel();
        }
        void TryUpdateModel()
        {
            if (SkipModelLoad) return;
            // Fire-and-forget task; if the semaphore is not acquired within 20 seconds the update
            // is silently dropped, and Release runs only when it was acquired.
            Task.Run(async () =>
            {
                if (await _modelUpdateMutex.WaitAsync(20000))
                {
                    try
                    {
                        _logger.LogInformation($"Attempting to update ML model...");
                        // Without a login the current model stays as it is.
                        if (!_apiService.IsLoggedIn)
                        {
                            _logger.LogInformation("API is not logged in.  Not changing ML model.");
                            return;
                        }

                        try
                        {
                            // Lookup key: this assembly's version, the system type of the first
                            // active runtime (null if none) and the game ID (null if there is no
                            // document).
                            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            string sysType = _runtimeManager.FirstActiveRuntimeOrDefault()?.SystemType.ToString();
                            string gameId = _gameDoc?.GameID;

                            MLModel model = null;
                            try
                            {
                                model = await _dataProvider.GetMLModel(gameId, version, sysType);
                            }
                            catch (BelroriaApiException ex)
                            {
                                // A 404 is logged as a warning and any other API code as an error;
                                // both leave model null so the default lookup runs, and any other
                                // exception type goes to the outer catch.
                                model = null;
                                if (ex.Code.HasValue && ex.Code.Value == 404)
                                {
                                    _logger.LogWarning("No model retrieved from API...");
                                }
                                else
                                {
                                    _logger.LogError(ex, "Unexpected API exception getting model.");
                                }
                            }

                            if (model == null)
                            {
                                _logger.LogInformation($"No model returned for game ID {gameId}, trying to find a default model");
                                try
                                {
                                    // A null game ID asks the provider for a default model.
                                    model = await _dataProvider.GetMLModel(null, version, sysType);
                                }
                                catch (BelroriaApiException ex)
                                {
                                    model = null;
                                    if (ex.Code.HasValue && ex.Code.Value == 404)
                                    {
                                        _logger.LogWarning("Default model was not retrieved from API...");
                                    }
                                    else
                                    {
                                        _logger.LogError(ex, "Unexpected API exception getting default model.");
                                    }
                                }
                            }

                            if (model == null)
                            {
                                _logger.LogInformation("No model or default model found, falling back to internal model");
                                LoadPredictor();
                                return;
                            }

                            try
                            {
                                // A download error is logged but not rethrown; the file check
                                // below decides which model gets loaded.
                                await DownloadModel(model);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to download model file");
                            }

                            // Files are keyed by hash, so a copy cached from an earlier run is
                            // still used even if this download failed.
                            if (!File.Exists(GetModelFile(model.Hash)))
                            {
                                _logger.LogWarning($"Model file for {model.Hash} does not exist, falling back to internal model");
                                LoadPredictor();
                            }
                            else
                            {
                                LoadPredictor(model.Hash);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Exception trying to update ML model");
                        }
                    }
                    finally
                    {
                        _modelUpdateMutex.Release();
                    }
                }
            });
        }
        /// <summary>
        /// Database folder plus the name and ".model"; hash "abc" gives &lt;database
        /// path&gt;/abc.model.
        /// </summary>
        string GetModelFile(string modelName)
        {
            return Path.Combine(_pathProvider.GetDatabasePath(), $"{modelName}.model");
        }

        /// <summary>
        /// Skips the download when the hashed file already exists; otherwise it writes to a random
        /// temp name (a GUID without dashes) and moves it into place, so the final path appears
        /// only after the copy finishes.
        /// </summary>
        async Task DownloadModel(MLModel model)
        {
            string modelFile = GetModelFile(model.Hash);
            if (File.Exists(modelFile)) return;
            string tempFile = Path.Combine(_pathProvider.GetTempPath(), Guid.NewGuid().ToString().Replace("-", ""));

            try
            {
                using (var s = await _apiService.BinaryGetWithAuth(model.DownloadUrl, true))
                using (var fs = File.Open(tempFile, FileMode.Create))
                {
                    await s.CopyToAsync(fs);
                }
                File.Move(tempFile, modelFile);
            }
            finally
            {
                // After a successful Move the temp file is gone; any delete error is swallowed so
                // it cannot hide the result or exception of the try block.
                try
                {
                    File.Delete(tempFile);
                }
                catch { }
            }
        }
    }
}
