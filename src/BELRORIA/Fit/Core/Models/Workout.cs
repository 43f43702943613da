using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
	public class Workout
	{
		/// <summary>
		/// Measured against LastActivityTimestampSubmittedToServer once anything has been
		/// submitted.
		/// </summary>
		public const int MAX_SERVER_AGE_MS = 6 * 60 * 1000; //6 minutes
		/// <summary>
		/// Applies only before any activity has been submitted, counted from StartTime.
		/// </summary>
		public const int MAX_RESUMABLE_WORKOUT_AGE_MS = 30 * 60 * 1000; //30 minutes

		public string GameID { get; set; }
		public float Calories { get; set; }
		public long StartTime { get; set; }
		public long EndTime { get; set; }
		public long? Last_modified { get; set; }
		public virtual string WorkoutID { get; set; } = null;
		public string Identifier { get; set; } = null;



		public float? BelroriaCoeff { get; set; }
		/// <summary>
		/// BioAdjust is a percentage adjustment to the coefficent based on
		/// bioinformation, like the age of the player
		/// </summary>
		public float? BioAdjust { get; set; }

		/// <summary>
		///  Client version is used to track correctness of calories earned.
		/// </summary>
		public string ClientVersion { get; set; } = null;

		/// <summary>
		/// Represents an internally generated identifier used to uniquely identify workouts on the
		/// client.  Separate from server issued identifiers.
		/// </summary>
		public Guid InternalIdentifier { get; set; } = System.Guid.NewGuid();
		public bool IsWorkoutActive { get; set; } = true;

		/// <summary>
		/// Squats accumulated during workout
		/// </summary>
		public float Squats { get; set; }
		public List<WorkoutTag> Tags { get; set; } = new List<WorkoutTag> ();
		public List<CalorieActivity> Activity { get; set; } = new List<CalorieActivity> ();
		public TrackedAppInfo AppInfo { get; set; } = null;


		/// <summary>
		/// Last activity entry submitted to server
		/// Note: This is not the last activity entry in this workout object.  This is the last one submitted to the server.
		/// </summary>
		public long LastActivityTimestampSubmittedToServer { get; set; }

		/// <summary>
		/// Overwrites the totals with sums over Activity. An empty list sets both to zero.
		/// </summary>
		public void UpdateWorkoutMetadataFromCalorieActivity() {
			float totalCalories = 0;
			float totalSquats = 0;
			for (int x = 0; x < Activity.Count; x++) {
				var curActivity = Activity [x];
				totalCalories += curActivity.Calories;
				totalSquats += curActivity.Squats;
			}
			this.Calories = totalCalories;
			this.Squats = totalSquats;
		}

		/// <summary>
		/// Tags and Activity become new lists holding the same entries. AppInfo is shared with the
		/// source.
		/// </summary>
		public Workout Clone () {
			return new Workout {
				GameID = this.GameID,
				Calories = this.Calories,
				StartTime = this.StartTime,
				EndTime = this.EndTime,
				Last_modified = this.Last_modified,
				WorkoutID = this.WorkoutID,
				Identifier = this.Identifier,

				BelroriaCoeff = this.BelroriaCoeff,
				BioAdjust = this.BioAdjust,
				ClientVersion = this.ClientVersion,
				IsWorkoutActive = this.IsWorkoutActive,
				LastActivityTimestampSubmittedToServer = this.LastActivityTimestampSubmittedToServer,
				AppInfo = this.AppInfo,
				InternalIdentifier = this.InternalIdentifier,
				Squats = this.Squats,

				Tags = this.Tags.ToList (),
				Activity = this.Activity.ToList ()
			};
		}

		/// <summary>
		/// Activity is left as a new empty list. InternalIdentifier is not copied, so the clone
		/// gets a fresh Guid.
		/// </summary>
		public Workout CloneWithoutActivity () {
			return new Workout
			{
				GameID = this.GameID,
				Calories = this.Calories,
				StartTime = this.StartTime,
				EndTime = this.EndTime,
				Last_modified = this.Last_modified,
				WorkoutID = this.WorkoutID,
				Identifier = this.Identifier,

				BelroriaCoeff = this.BelroriaCoeff,
				BioAdjust = this.BioAdjust,
				ClientVersion = this.ClientVersion,
				IsWorkoutActive = this.IsWorkoutActive,
				LastActivityTimestampSubmittedToServer = this.LastActivityTimestampSubmittedToServer,
				AppInfo = this.AppInfo,
				Squats = this.Squats,

				Tags = this.Tags.ToList ()
			};
		}

		/// <summary>
		/// Uses the last entry in list order, not the latest timestamp. With no activity it returns
		/// StartTime.
		/// </summary>
		public long GetLastActivityEndStamp() {
			if (Activity.Count < 1)
				return StartTime;
			var lastActivity = this.Activity.Last ();
			return (long)Math.Ceiling ((double)(lastActivity.Timestamp + lastActivity.Duration));
		}

		/// <summary>
		/// Is this still a valid workout to update?
		/// More than 30 minutes will be too old.
		/// </summary>
		public bool IsStillUpdatable {
			get {
				// StartTime is in seconds, hence the multiply by 1000 against SysMillis. A
				// StartTime of zero never counts as too old.
				if (this.LastActivityTimestampSubmittedToServer <= 0) {
					if (this.StartTime > 0 && DateUtils.SysMillis () - this.StartTime * 1000 > MAX_RESUMABLE_WORKOUT_AGE_MS)
						return false;
					return true; //No activity submitted, try to submit
				}
				//Activity submitted to server, it can only resume progress if
				//it has been less than 6 minutes
				return DateUtils.SysMillis () - this.LastActivityTimestampSubmittedToServer < MAX_SERVER_AGE_MS;
			}
		}

		public bool IsAllSubmittedToServer {
			get {
				if (this.Activity.Count < 1)
					return true;
				// Uses the largest timestamp, so out-of-order entries still count.
				var lastTimestamp = this.Activity.Max (x => x.Timestamp);
				//time diff between last activity - server returns is about 10.0 seconds when submitted immediately
				//after activity completion. The real time it is probably already submitted is <10.0 seconds
				//so we expand the subtraction by a bit
				if (this.LastActivityTimestampSubmittedToServer < lastTimestamp - 10000 - 100) 
					return false;
				return true;
			}
		}

		public TimeSpan TimeSinceStart {
			get {
				return TimeSpan.FromMilliseconds(DateUtils.SysMillis () - this.StartTime * 1000);
			}
		}

		/// <summary>
		/// Creates an Offline workout that represents all activity that has not yet been submitted to the server
		/// </summary>
		/// <returns></returns>
		public Workout CreateOfflineWorkoutFromUnsubmittedData() {
			Workout offlineData = this.CloneWithoutActivity ();
			// Strictly greater, so an entry stamped exactly at the submitted time counts as
			// already sent. Returns null when nothing remains.
			var activityBucket = this.Activity.Where (x => x.Timestamp > this.LastActivityTimestampSubmittedToServer).ToList();
			if (activityBucket.Count < 1)
				return null;
			// Tags are cleared so AddCalorieActivity rebuilds them from the unsent entries only.
			if (offlineData.Tags != null)
				offlineData.Tags.Clear ();
			offlineData.AddCalorieActivity (activityBucket);
			// Milliseconds to seconds, truncated: 125500 becomes 125.
			offlineData.StartTime = offlineData.Activity.Min (x => x.Timestamp) / 1000;
			// Example: a last entry ending at 130000 ms gives an EndTime of 140.
			offlineData.EndTime = (offlineData.GetLastActivityEndStamp () + 10000) / 1000; //add 10 seconds
			// Zero makes IsStillUpdatable treat this as never submitted.
			offlineData.LastActivityTimestampSubmittedToServer = 0;
			offlineData.Calories = offlineData.Activity.Sum (x => x.Calories);
			offlineData.Squats = offlineData.Activity.Sum (x => x.Squats);
			offlineData.WorkoutID = null; //So server will not see it as a token update candidate
			return offlineData;
		}

		/// <summary>
		/// Adds a list of CalorieActivity
		/// </summary>
		/// <param name="calorieActivity">List of CalorieActivity entries</param>
		public void AddCalorieActivity(IList<CalorieActivity> calorieActivity) {
			if (calorieActivity.Count > 0) {
				// Taken from the first element as given, not the earliest. The loop below sorts by
				// timestamp.
				var tagStart = calorieActivity.First ().Timestamp;
				//remove any existing activity that ends more than 300ms after the start of the new block
				//(workaround for bug where client received 2 different sets of calorie activities in one block)
				var removeBucket = this.Activity.Where (x => x.Timestamp + x.Duration - tagStart > 300).ToList();
				if (removeBucket.Count > 0)
					removeBucket.ForEach (x => this.Activity.Remove (x));

				WorkoutTag bucketTag = null;
				if (this.Tags != null && this.Tags.Count > 0) {
					// Starts from the latest existing tag, so entries that continue it extend it
					// instead of opening a new one.
					bucketTag = this.Tags.OrderByDescending (x => x.Timestamp).FirstOrDefault ();
				}
				foreach (CalorieActivity activity in calorieActivity.OrderBy(x => x.Timestamp)) {
					// Falls back to Identifier and then to an empty string, so curTag is never
					// null.
					var curTag = activity.Tag ?? this.Identifier ?? "";
					// A new tag opens only when the tag differs and the entry is later than the
					// current tag's start. Otherwise the entry is folded into the current tag.
					if (curTag != bucketTag?.Tag &&
						activity.Timestamp > (bucketTag?.Timestamp ?? 0)) {
						if (this.Tags == null)
							this.Tags = new List<WorkoutTag> ();
						
						if (curTag != null) {		
							var newTag = new WorkoutTag {
								Timestamp = activity.Timestamp,
								Tag = curTag,
								SamplesIncluded = 1,
								Metadata = new WorkoutTagMetadata {
									Calories = activity.Calories,
									Squats = activity.Squats,
									HmdDistanceTravelled = activity.HmdDistanceTravelled,
									LeftDistanceTravelled = activity.LeftDistanceTravelled,
									RightDistanceTravelled = activity.RightDistanceTravelled,
									AvgBurnRate = activity.BurnRate,
									AvgEstHeartRate = activity.EstHeartRate,
									AvgHeartRate = activity.HeartRate
								},
								Duration = activity.Duration
							};
							this.Tags.Add (newTag);
							bucketTag = newTag;
						} else {
							bucketTag = null;
						}
					} else if (bucketTag != null) {
						// Running mean. Example: an average of 100 over 3 samples plus 120 gives
						// (300 + 120) / 4 = 105.
						bucketTag.Metadata.AvgBurnRate = ((bucketTag.Metadata.AvgBurnRate * bucketTag.SamplesIncluded) + activity.BurnRate) / (bucketTag.SamplesIncluded + 1);
						bucketTag.Metadata.AvgHeartRate =((bucketTag.Metadata.AvgHeartRate * bucketTag.SamplesIncluded) + activity.HeartRate) / (bucketTag.SamplesIncluded + 1);
						bucketTag.Metadata.AvgEstHeartRate = ((bucketTag.Metadata.AvgEstHeartRate * bucketTag.SamplesIncluded) + activity.EstHeartRate) / (bucketTag.SamplesIncluded + 1);
						bucketTag.Metadata.Calories = bucketTag.Metadata.Calories + activity.Calories;
						bucketTag.Metadata.Squats = bucketTag.Metadata.Squats + activity.Squats;
						bucketTag.Metadata.HmdDistanceTravelled = bucketTag.Metadata.HmdDistanceTravelled + activity.HmdDistanceTravelled;
						bucketTag.Metadata.LeftDistanceTravelled = bucketTag.Metadata.LeftDistanceTravelled + activity.LeftDistanceTravelled;
						bucketTag.Metadata.RightDistanceTravelled = bucketTag.Metadata.RightDistanceTravelled + activity.RightDistanceTravelled;
						bucketTag.SamplesIncluded = bucketTag.SamplesIncluded + 1;
						// Duration spans from the tag's start to this entry's end.
						bucketTag.Duration = activity.Timestamp + activity.Duration - bucketTag.Timestamp;
					}
				}
				// Appended in the caller's order, after any overlapping entries were removed.
				// Totals are recomputed from the full list below.
				this.Activity.AddRange (calorieActivity);
			}
			this.UpdateWorkoutMetadataFromCalorieActivity ();
		}
	}
}
