/*
 * Records one CSV row per call, mixing raw game telemetry, the pose angles actually used, the
 * computed motion state and the profile's gains. Open creates the folder and a new timestamped
 * file, resets the counters and writes the header. WriteRow then appends rows while a writer
 * exists. Close flushes, disposes and clears the writer, and Dispose calls it too. The column
 * order in WriteHeader must match the append order in WriteRow, because nothing else ties a value
 * to its column.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using GameReaderCommon;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Calibration probe: streams per-frame raw telemetry + computed motion
    /// drivers to a CSV in Documents\SimHub\DrareNexTelemetry\. Off until opened;
    /// flushes every 100 rows.
    /// </summary>
    public class TelemetryLogger : IDisposable
    {
        /// <summary>Invariant decimal formatting.</summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Rows sit in the writer's buffer until this count is reached or Close runs, so a crash
        /// can lose up to 99 rows.
        /// </summary>
        private const int FlushEveryNRows = 100;
        /// <summary>
        /// Starts empty so CurrentPath is not null before the first Open. Close does not clear it,
        /// so it still names the last file afterwards.
        /// </summary>
        private string _currentPath = "";
        private StreamWriter? _writer;
        private int _rowsSinceFlush;
        /// <summary>
        /// Kept in UTC so the TMs offsets are not shifted by local clock changes during a session.
        /// </summary>
        private DateTime _sessionStart;

        /// <summary>Full path of the most recently opened file (empty before the first Open).</summary>
        public string? CurrentPath => _currentPath;

        public bool IsActive => _writer != null;
        /// <summary>
        /// Reset by Open but not by Close, so the count of the last session stays readable after
        /// closing.
        /// </summary>
        public long RowsWritten { get; private set; }
        public string LogDirectory { get; }
        public TelemetryLogger()
        {
            LogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "SimHub", "DrareNexTelemetry");
        }

        /// <summary>Start a new session file. Throws on I/O failure.</summary>
        public void Open()
        {
            // Calling Open while a file is open does nothing and keeps writing to the current
            // file.
            if (_writer != null)
                return;
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // The name carries a local-time stamp to the second.
                _currentPath = Path.Combine(
                    LogDirectory, $"telemetry_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                _writer = new StreamWriter(_currentPath, append: false, Encoding.UTF8)
                {
                    AutoFlush = false, // explicit flush cadence keeps the hot path cheap
                };
                // TMs values in each row are measured from this moment.
                _sessionStart = DateTime.UtcNow;
                RowsWritten = 0;
                _rowsSinceFlush = 0;
                WriteHeader();
            }
            catch
            {
                // Releases any half-opened writer and sets it to null, so IsActive is false before
                // the exception is rethrown.
                Close();
                throw;
            }
        }

        public void Close()
        {
            try
            {
                // The inner finally disposes even if Flush throws, and the outer catch swallows
                // errors, so Close never throws and always clears the writer.
                try { _writer?.Flush(); }
                finally { _writer?.Dispose(); }
            }
            catch
            {
                /* best effort */
            }
            _writer = null;
        }

        /// <summary>
        /// Writes 43 columns, and each block below has a matching group of appends in WriteRow.
        /// </summary>
        private void WriteHeader()
        {
            // Flat wide table: raw game telemetry, the actuation basis switch, the
            // pose basis inputs, the derived motion drivers, then the configured
            // motion + handling gains.
            _writer!.WriteLine(
                "TMs,GameName,GameRunning,ProfileEnabled," +
                "SpeedKmh,Gear,IsReverse,AccelSurge,AccelSway,AccelHeave," +
                "YawWorldRaw,PitchRaw,RollRaw,OrientationInDegrees,YawUsedDeg,PitchUsedDeg,RollUsedDeg," +
                "Throttle,Brake,Rpms,MaxRpm,RpmRatio,EngineRateSent," +
                "CarVelLong,CarVelLat,CarVelVert,VelWorldX,VelWorldY,VelWorldZ,VelMag," +
                "ForwardX,ForwardY,ForwardZ,LeftX,LeftY,LeftZ," +
                "GainTLat,GainTVert,GainTLong,GainHYaw,GainHPitch,GainHRoll,GainRpm");
        }

        /// <summary>
        /// One row: the game's data block, the profile's switches, the computed
        /// MotionState, and the effective gains at this frame.
        /// yawUsedDeg/pitchUsedDeg/rollUsedDeg are the pose basis inputs actually used,
        /// so the raw and derived columns can be compared in post-processing.
        /// </summary>
        public void WriteRow(
            StatusDataBase? d,
            GameProfile profile,
            string gameName,
            bool gameRunning,
            double yawUsedDeg,
            double pitchUsedDeg,
            double rollUsedDeg,
            in MotionState state,
            double engineRateSent)
        {
            if (_writer == null)
                return;
            // Elapsed milliseconds since Open, rounded to a whole number by F0.
            var tMs = (DateTime.UtcNow - _sessionStart).TotalMilliseconds;
            var sb = new StringBuilder(512);
            sb.Append(tMs.ToString("F0", Inv)).Append(',');
            sb.Append(Csv(gameName)).Append(',');
            sb.Append(gameRunning ? '1' : '0').Append(',');
            sb.Append(profile.Enabled ? '1' : '0').Append(',');
            if (d != null)
            {
                sb.Append(F(d.SpeedKmh)).Append(',');
                // Csv quotes names with commas or quotes, e.g. A,B becomes "A,B".
                sb.Append(Csv(d.Gear ?? "")).Append(',');
            }
            else
            {
                // With no game data, speed is written as 0 and Gear is left empty, which keeps the
                // two-column width.
                sb.Append("0,,");
            }
            sb.Append(state.IsReverse ? '1' : '0').Append(',');
            if (d != null)
            {
                // Missing acceleration values are logged as 0.
                sb.Append(F(d.AccelerationSurge ?? 0)).Append(',');
                sb.Append(F(d.AccelerationSway ?? 0)).Append(',');
                sb.Append(F(d.AccelerationHeave ?? 0)).Append(',');
                sb.Append(F(d.OrientationYawWorld)).Append(',');
                sb.Append(F(d.OrientationPitch)).Append(',');
                sb.Append(F(d.OrientationRoll)).Append(',');
            }
            else
            {
                // Six placeholders stand in for the three acceleration and three orientation
                // columns.
                sb.Append("0,0,0,0,0,0,");
            }
            sb.Append(profile.OrientationInDegrees ? '1' : '0').Append(',');
            sb.Append(F(yawUsedDeg)).Append(',');
            sb.Append(F(pitchUsedDeg)).Append(',');
            sb.Append(F(rollUsedDeg)).Append(',');
            if (d != null)
            {
                sb.Append(F(d.Throttle)).Append(',');
                sb.Append(F(d.Brake)).Append(',');
                sb.Append(F(d.Rpms)).Append(',');
                sb.Append(F(d.CarSettings_MaxRPM)).Append(',');
                // A max RPM of 0 gives a ratio of 0 instead of infinity or NaN; 6000 of 8000 gives
                // 0.75.
                sb.Append(F(d.CarSettings_MaxRPM > 0 ? d.Rpms / d.CarSettings_MaxRPM : 0))
                    .Append(',');
            }
            else
            {
                sb.Append("0,0,0,0,0,");
            }
            sb.Append(F(engineRateSent)).Append(',');
            sb.Append(F(state.CarVelLong)).Append(',');
            sb.Append(F(state.CarVelLat)).Append(',');
            sb.Append(F(state.CarVelVert)).Append(',');
            sb.Append(F(state.VelocityX)).Append(',');
            sb.Append(F(state.VelocityY)).Append(',');
            sb.Append(F(state.VelocityZ)).Append(',');
            // Fills the VelMag column.
            sb.Append(F(state.SpeedMs)).Append(',');
            sb.Append(F(state.ForwardX)).Append(',');
            sb.Append(F(state.ForwardY)).Append(',');
            sb.Append(F(state.ForwardZ)).Append(',');
            sb.Append(F(state.LeftX)).Append(',');
            sb.Append(F(state.LeftY)).Append(',');
            sb.Append(F(state.LeftZ)).Append(',');
            // Gains are logged on every row, so changes made during a session show up in the data.
            sb.Append(F(profile.TrajectoryGainLat)).Append(',');
            sb.Append(F(profile.TrajectoryGainVert)).Append(',');
            sb.Append(F(profile.TrajectoryGainLong)).Append(',');
            sb.Append(F(profile.HandlingYawGain)).Append(',');
            sb.Append(F(profile.HandlingPitchGain)).Append(',');
            sb.Append(F(profile.HandlingRollGain)).Append(',');
            sb.Append(F(profile.RpmGain));
            _writer.WriteLine(sb.ToString());
            RowsWritten++;
            // Flushes after rows 100, 200 and so on, and Close writes out whatever remains.
            if (++_rowsSinceFlush >= FlushEveryNRows)
            {
                _writer.Flush();
                _rowsSinceFlush = 0;
            }
        }

        /// <summary>
        /// Writes up to six decimals with trailing zeros dropped and a dot as the separator: 3.0
        /// gives "3" and 1.23456789 gives "1.234568".
        /// </summary>
        private static string F(double v) => v.ToString("0.######", Inv);

        /// <summary>
        /// Wraps the value in quotes and doubles any inner quote, so say "x" becomes "say ""x""".
        /// </summary>
        private static string Csv(string s) =>
            s.Contains(",") || s.Contains("\"")
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;

        /// <summary>
        /// Because Close handles a null writer, Dispose can be called more than once.
        /// </summary>
        public void Dispose() => Close();
    }
}
