/*
 * Declares a tracking loop fed by an ITrackingProvider. It starts and stops, gives samples on
 * demand or through TrackingSampled, and takes bio data and game updates, each echoed by an event.
 * It also holds workout metadata and metrics, can be reset, and copies its data into a Workout
 * through DumpToWorkout. Init failures arrive as an Exception event.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ITrackingManager
    {
        event EventHandler<Exception> TrackingSystemFailedInit;
        event EventHandler<TrackingSample> TrackingSampled;
        event EventHandler<BioData> BioDataChanged;
        event EventHandler<GameDocument> GameDocumentChanged;
        VRSystemType SystemType { get; }
        CalcMetrics CalculationMetrics { get; }
        bool IsTrackerRunning { get; }
        string WorkoutMetadata { get; }
        void SetWorkoutMetadata(string metadata);
        void SetTrackingProvider(ITrackingProvider trackingProvider);
        TrackingSample GetTrackingSample();
        void StartTracking();
        void StopTracking();
        void UpdateBioData(BioData bioData);
        void UpdateGame(GameDocument doc);
        void ResetTrackedData();
        void DumpToWorkout(Workout workout, bool workoutEnding = false);
    }
}
