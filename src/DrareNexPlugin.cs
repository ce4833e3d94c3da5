using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using GameReaderCommon;
using SimHub.Plugins;
using Newtonsoft.Json;

namespace DrareNex.SimHubPlugin
{
	[PluginDescription("Bridges SimHub telemetry to Geko GS-Cobra / GS1 motion seat by impersonating Dirt Rally 2.0 UDP feed. Configure GSeat Manager Source = Dirt Rally 2.0, 127.0.0.1:10001.")]
	[PluginAuthor("CysaRa")]
	[PluginName("TELMELIN DrareNex")]
	public class DrareNexPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
	{
		/// <summary>
		/// Replaced in Init by the stored settings; this instance only stands in until then.
		/// </summary>
		public DrareNexSettings Settings { get; private set; } = new DrareNexSettings();
		/// <summary>
		/// Reassigned on every game-name change; the AttachDelegate and input-action lambdas read
		/// it at call time, so they follow the switch.
		/// </summary>
		public GameProfile CurrentProfile { get; private set; } = new GameProfile();
		/// <summary>
		/// Starts empty, so the first update with a non-empty game name counts as a switch. An
		/// empty game name causes no switch and keeps the "_default" profile that Init selected.
		/// </summary>
		public string CurrentGameName { get; private set; } = "";

		public PluginManager PluginManager { get; set; }

		private readonly MotionMapper _mapper = new MotionMapper();
		private readonly Dr2Encoder _encoder = new Dr2Encoder();
		private readonly TelemetryLogger _logger = new TelemetryLogger();
		/// <summary>
		/// Replaced in Init; while this gate denies "emit", DataUpdate returns before saving or
		/// sending anything.
		/// </summary>
		private IFeatureGate _gate = new FullAccessFeatureGate();

		private UdpClient _udp;
		private IPEndPoint _endpoint;
		/// <summary>
		/// Serialises sends from the SimHub update thread and the timer thread with the socket
		/// close in End.
		/// </summary>
		private readonly object _udpLock = new object();
		/// <summary>
		/// Held while a profile is added to the dictionary and while settings are saved, so a save
		/// never serialises a dictionary being changed.
		/// </summary>
		private readonly object _settingsLock = new object();
		/// <summary>
		/// Volatile so the timer thread sees End's write without holding a lock.
		/// </summary>
		private volatile bool _disposed;

		// Watchdog: fires every 250 ms; if no DataUpdate has run in 500 ms
		// (game stopped/paused), send a NEUTRAL packet so the seat doesn't
		// freewheel on stale yaw/pitch/roll values.
		private System.Threading.Timer _watchdog;
		/// <summary>
		/// Empty until Init encodes MotionState.Neutral; it is then reused for every watchdog send.
		/// </summary>
		private byte[] _neutralPacket = new byte[0];

		private const double IdleSpeedThresholdMs = 0.5;
		private const double IdleEmissionGraceSeconds = 1.0;
		private System.DateTime _lastMovingTime = System.DateTime.MinValue;

		private const int TargetPort = 10001;
		private const string TargetIp = "127.0.0.1";
		/// <summary>
		/// Passed to the mapper on every frame as its time origin.
		/// </summary>
		private System.DateTime _startTime;  // anchored on Init
		/// <summary>
		/// MinValue means no frame was ever sent, and WatchdogTick stays silent in that state.
		/// </summary>
		private System.DateTime _lastDataUpdate = System.DateTime.MinValue;

		/// <summary>
		/// Set by any profile property change; cleared when the debounced autosave is queued or by
		/// a successful SaveSettings.
		/// </summary>
		private bool _settingsDirty;
		/// <summary>
		/// The save waits for the first update at least this long after the latest change. Changes
		/// at 0.0 s and 0.6 s both restart the wait, so the save comes at the first update after
		/// 1.6 s.
		/// </summary>
		private const double AutoSaveDebounceSeconds = 1.0;
		private System.DateTime _lastDirtyAt = System.DateTime.MinValue;
		/// <summary>
		/// With a 250 ms tick, neutral packets start between 0.5 and 0.75 s after the last frame
		/// and repeat every 250 ms.
		/// </summary>
		private const double WatchdogTimeoutSeconds = 0.5;
		private const int WatchdogIntervalMs = 250;

		/// <summary>
		/// Incremented with Interlocked because both the update thread and the timer thread send;
		/// it counts only sends that did not throw.
		/// </summary>
		private long _packetsSent;

		private long _watchdogPackets;
		private double _lastSpeedKmh;
		private double _lastYawWorldRaw;
		private double _lastPitchRaw;
		private double _lastRollRaw;

		// "Used" = the orientation after unit conversion and gain. Useful for
		// live tuning in the settings dashboard alongside the raw SimHub reading.
		private double _lastYawUsedDeg;
		private double _lastPitchUsedDeg;
		private double _lastRollUsedDeg;
		private double _lastSurge;
		private double _lastSway;
		private double _lastHeave;
		private double _lastEngineRateSent;
		private double _lastRpmsRaw;
		private double _lastMaxRpmRaw;
		private double _lastRpmRatio;
		private string _lastGearRaw = "";
		private bool _lastReverse;
		private double _lastSentSpeed;
		/// <summary>
		/// MinValue lets the first error through immediately.
		/// </summary>
		private System.DateTime _lastErrorLog = System.DateTime.MinValue;
		private const double ErrorLogIntervalSeconds = 5.0;
		private string _version = "";

		// Car-axis trajectory as reported by the mapper.
		private double _lastVelX;
		private double _lastVelY;
		private double _lastVelZ;

		// Car-frame trajectory as reported by the mapper, for dashboard verification.
		private double _lastCarVelLong;
		private double _lastCarVelLat;
		private double _lastCarVelVert;

		// Normalised engine speed (RPM / max RPM). The dashboard exposes the
		// live ratio so you can verify 0 at idle and ~1 at redline.
		private double _lastEngineRateRatio;

		// =====================================================================
		// Accessors for the SettingsControl dashboard
		// =====================================================================
		public double LastVelX => _lastVelX;
		public double LastVelY => _lastVelY;
		public double LastVelZ => _lastVelZ;
		public double LastCarVelLong => _lastCarVelLong;
		public double LastCarVelLat => _lastCarVelLat;
		public double LastCarVelVert => _lastCarVelVert;
		public double LastYawUsedDeg => _lastYawUsedDeg;
		public double LastPitchUsedDeg => _lastPitchUsedDeg;
		public double LastRollUsedDeg => _lastRollUsedDeg;
		public double LastEngineRateRatio => _lastEngineRateRatio;
		public double LastAccelSurge => _lastSurge;
		public double LastAccelSway => _lastSway;
		public double LastAccelHeave => _lastHeave;

		// Raw (pre-conversion) SimHub values, surfaced verbatim for forensics.
		public double LastYawWorldRawValue => _lastYawWorldRaw;
		public double LastPitchRawValue => _lastPitchRaw;
		public double LastRollRawValue => _lastRollRaw;
		public double LastSpeedKmhValue => _lastSpeedKmh;
		/// <summary>
		/// Includes watchdog neutral packets as well as normal frames.
		/// </summary>
		public long PacketsSent => Interlocked.Read(ref _packetsSent);
		public IFeatureGate Gate => _gate;
		public TelemetryLogger Logger => _logger;
		public string LeftMenuTitle => "TELMELIN DrareNex";
		public ImageSource PictureIcon => null;

		// =====================================================================
		// Lifecycle
		// =====================================================================

		public void Init(PluginManager pluginManager)
		{
			SimHub.Logging.Current.Info("DrareNex: starting");
			// Falls back to "unknown" when the assembly carries no version.
			_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

			// The factory supplies fresh defaults when nothing has been stored yet.
			Settings = this.ReadCommonSettings<DrareNexSettings>("Settings", () => new DrareNexSettings());

			// Subscribes stored profiles so their edits trigger autosave; profiles created later
			// are subscribed in GetOrCreateProfile.
			foreach (var p in Settings.Profiles.Values)
				p.PropertyChanged += OnProfileChanged;

			CurrentProfile = GetOrCreateProfile("_default");
			// The gate gets a callback that persists settings, and any failure in that save is
			// swallowed.
			_gate = new LicenseFeatureGate(Settings, () => {
				try { this.SaveCommonSettings("Settings", Settings); } catch { }
			});

			_udp = new UdpClient();
			_endpoint = new IPEndPoint(IPAddress.Parse(TargetIp), TargetPort);
			_startTime = DateTime.UtcNow;
			// Encoded once here, so the watchdog never calls the encoder from the timer thread.
			_neutralPacket = _encoder.Encode(MotionState.Neutral);
			// Created last, after the socket and neutral packet exist; its first tick comes 250 ms
			// later.
			_watchdog = new System.Threading.Timer(WatchdogTick, null, WatchdogIntervalMs, WatchdogIntervalMs);

			// Expose properties for diagnostics.
			this.AttachDelegate("DrareNex.Version", () => _version);
			// SimHub calls these lambdas on demand, so each property shows the value from the most
			// recent DataUpdate.
			this.AttachDelegate("DrareNex.PacketsSent", () => PacketsSent);
			this.AttachDelegate("DrareNex.WatchdogPackets", () => Interlocked.Read(ref _watchdogPackets));
			this.AttachDelegate("DrareNex.CurrentGame", () => CurrentGameName);
			this.AttachDelegate("DrareNex.SpeedKmh", () => _lastSpeedKmh);
			this.AttachDelegate("DrareNex.YawWorldRaw", () => _lastYawWorldRaw);
			this.AttachDelegate("DrareNex.PitchRaw", () => _lastPitchRaw);
			this.AttachDelegate("DrareNex.RollRaw", () => _lastRollRaw);
			this.AttachDelegate("DrareNex.AccelSurge", () => _lastSurge);
			this.AttachDelegate("DrareNex.AccelSway", () => _lastSway);
			this.AttachDelegate("DrareNex.AccelHeave", () => _lastHeave);
			this.AttachDelegate("DrareNex.EngineRateSent", () => _lastEngineRateSent);
			this.AttachDelegate("DrareNex.RpmsRaw", () => _lastRpmsRaw);
			this.AttachDelegate("DrareNex.MaxRpmRaw", () => _lastMaxRpmRaw);
			this.AttachDelegate("DrareNex.RpmRatio", () => _lastRpmRatio);
			this.AttachDelegate("DrareNex.GearRaw", () => _lastGearRaw);
			this.AttachDelegate("DrareNex.ReverseDetected", () => _lastReverse);
			this.AttachDelegate("DrareNex.SentSpeedMs", () => _lastSentSpeed);

			// Live-debug surface:
			this.AttachDelegate("DrareNex.OrientationInDegreesApplied", () => CurrentProfile.OrientationInDegrees);
			this.AttachDelegate("DrareNex.YawUsedDeg", () => _lastYawUsedDeg);
			this.AttachDelegate("DrareNex.PitchUsedDeg", () => _lastPitchUsedDeg);
			this.AttachDelegate("DrareNex.RollUsedDeg", () => _lastRollUsedDeg);
			this.AttachDelegate("DrareNex.CarVelLat", () => _lastCarVelLat);
			this.AttachDelegate("DrareNex.CarVelVert", () => _lastCarVelVert);
			this.AttachDelegate("DrareNex.CarVelLong", () => _lastCarVelLong);
			this.AttachDelegate("DrareNex.VelocityX", () => _lastVelX);
			this.AttachDelegate("DrareNex.VelocityY", () => _lastVelY);
			this.AttachDelegate("DrareNex.VelocityZ", () => _lastVelZ);
			this.AttachDelegate("DrareNex.Gain.TLat", () => CurrentProfile.TrajectoryGainLat);
			this.AttachDelegate("DrareNex.Gain.TVert", () => CurrentProfile.TrajectoryGainVert);
			this.AttachDelegate("DrareNex.Gain.TLong", () => CurrentProfile.TrajectoryGainLong);
			this.AttachDelegate("DrareNex.Gain.HYaw", () => CurrentProfile.HandlingYawGain);
			this.AttachDelegate("DrareNex.Gain.HPitch", () => CurrentProfile.HandlingPitchGain);
			this.AttachDelegate("DrareNex.Gain.HRoll", () => CurrentProfile.HandlingRollGain);
			this.AttachDelegate("DrareNex.Gain.RPM", () => CurrentProfile.RpmGain);
			this.AttachDelegate("DrareNex.License.Status",   () => _gate.Status.ToString());
			this.AttachDelegate("DrareNex.License.Message",  () => _gate.StatusMessage);
			this.AttachDelegate("DrareNex.License.IsDemo",   () => _gate.IsDemo);
			this.AttachDelegate("DrareNex.License.DemoMinutesRemaining", () => _gate.DemoMinutesRemaining);

			// Buttons mappable to keys / joystick buttons via the SimHub
			// Controls & Events UI. Names follow "<PluginName>.<ActionId>".
			RegisterInputActions();
		}

		/// <summary>
		/// Called from Init and again by ClearAllBindings after that method removes the actions.
		/// </summary>
		private void RegisterInputActions()
		{
			// Gain increments for the open SimHub session (also persisted on
			// each property bump). Bindable to keys or joystick buttons.
			AddGainActions("TLat", () => CurrentProfile.TrajectoryGainLat,  v => CurrentProfile.TrajectoryGainLat  = v, 0.0, 3.0);
			AddGainActions("TVert",() => CurrentProfile.TrajectoryGainVert, v => CurrentProfile.TrajectoryGainVert = v, 0.0, 3.0);
			AddGainActions("TLong",() => CurrentProfile.TrajectoryGainLong, v => CurrentProfile.TrajectoryGainLong = v, 0.0, 3.0);
			AddGainActions("HYaw", () => CurrentProfile.HandlingYawGain,    v => CurrentProfile.HandlingYawGain    = v, -3.0, 3.0);
			AddGainActions("HPitch",() => CurrentProfile.HandlingPitchGain, v => CurrentProfile.HandlingPitchGain = v, -3.0, 3.0);
			AddGainActions("HRoll",() => CurrentProfile.HandlingRollGain,   v => CurrentProfile.HandlingRollGain   = v, -3.0, 3.0);
			AddGainActions("ERpm", () => CurrentProfile.RpmGain,            v => CurrentProfile.RpmGain            = v, 0.0, 3.0);

			// Writes to whichever profile is current when the action fires, so only the active
			// game's tuning changes.
			this.AddAction("DrareNex.AllGains.Zero", delegate {
				var p = CurrentProfile;
				p.TrajectoryGainLat = p.TrajectoryGainVert = p.TrajectoryGainLong = 0.0;
				p.HandlingYawGain   = p.HandlingPitchGain  = p.HandlingRollGain   = 0.0;
				p.RpmGain = 0.0;
			});
			this.AddAction("DrareNex.AllGains.One",  delegate {
				var p = CurrentProfile;
				p.TrajectoryGainLat = p.TrajectoryGainVert = p.TrajectoryGainLong = 1.0;
				p.HandlingYawGain   = p.HandlingPitchGain  = p.HandlingRollGain   = 1.0;
				p.RpmGain = 1.0;
			});
			// Turning output off makes DataUpdate return before sending, so _lastDataUpdate ages
			// and the watchdog starts sending neutral packets after 0.5 s.
			this.AddAction("DrareNex.Output.Toggle", delegate { CurrentProfile.Enabled = !CurrentProfile.Enabled; });
			this.AddAction("DrareNex.Output.On",     delegate { CurrentProfile.Enabled = true; });
			this.AddAction("DrareNex.Output.Off",    delegate { CurrentProfile.Enabled = false; });
			this.AddAction("DrareNex.Rpm.Toggle",    delegate { CurrentProfile.RpmEnabled = !CurrentProfile.RpmEnabled; });
			// HandleLogging opens or closes the log on the next update to match this flag.
			this.AddAction("DrareNex.Logging.Toggle",delegate { CurrentProfile.LoggingEnabled = !CurrentProfile.LoggingEnabled; });
		}

		/// <summary>
		/// Registers Inc, Dec, Zero and One for one gain. Inc and Dec step by 0.1 and clamp, so Inc
		/// at 2.95 gives min(3.05, 3.0) = 3.0. Zero and One bypass the clamp range.
		/// </summary>
		private void AddGainActions(string id, Func<double> get, Action<double> set, double min, double max)
		{
			this.AddAction("DrareNex." + id + ".Inc", delegate { set(Math.Min(get() + 0.1, max)); });
			this.AddAction("DrareNex." + id + ".Dec", delegate { set(Math.Max(get() - 0.1, min)); });
			this.AddAction("DrareNex." + id + ".Zero",    delegate { set(0.0); });
			this.AddAction("DrareNex." + id + ".One",     delegate { set(1.0); });
		}

		/// <summary>
		/// Returns the profile for <paramref name="gameName"/>, lazily auto-creating if
		/// first seen. Called from Init and on each game switch in DataUpdate.
		/// </summary>
		private GameProfile GetOrCreateProfile(string gameName)
		{
			// A null or empty name maps to the "_default" profile.
			var key = string.IsNullOrEmpty(gameName) ? "_default" : gameName;
			if (!Settings.Profiles.TryGetValue(key, out var p))
			{
				p = new GameProfile { GameName = key };
				// Presets apply only when a profile is first created; stored profiles keep their
				// saved values.
				var preset = KnownPresets.DefaultFor(key);
				if (preset != null)
				{
					preset.ApplyTo(p);
					SimHub.Logging.Current.Info($"DrareNex: applied preset '{preset.PresetName}' for new profile {key}");
				}
				p.PropertyChanged += OnProfileChanged;
				// Only the insert takes the lock, so it waits for any save in progress.
				lock (_settingsLock) Settings.Profiles[key] = p;
			}
			return p;
		}

		/// <summary>Manual preset switch from the settings UI. Values are overwritten with the preset's defaults.</summary>
		public void ApplyPreset(GameProfilePreset preset) => preset?.ApplyTo(CurrentProfile);

		/// <summary>Clear all SimHub Joystick/Key bindings registered by this plugin, then re-register.</summary>
		public int ClearAllBindings()
		{
			// Returns 1 when the actions were cleared and re-registered, 0 when there is no
			// manager or the call threw.
			if (PluginManager == null) return 0;
			try
			{
				// Removes every action with this plugin's prefix, including the Zero/One/Toggle
				// ones, so all are registered again right after.
				PluginManager.ClearActions(typeof(DrareNexPlugin), "DrareNex.");
				RegisterInputActions();
				return 1;
			}
			catch (Exception ex)
			{
				SimHub.Logging.Current.Error("DrareNex: ClearAllBindings failed: " + ex.Message);
				return 0;
			}
		}

		private void OnProfileChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Any property change restarts the autosave debounce window.
			_settingsDirty = true;
			_lastDirtyAt = DateTime.UtcNow;

			// Closing here takes effect even while no game data arrives, since HandleLogging only
			// runs inside DataUpdate.
			if (e.PropertyName == nameof(GameProfile.LoggingEnabled))
			{
				var profile = sender as GameProfile;
				if (profile != null && !profile.LoggingEnabled)
				{
					// Close log immediately when logging is turned off
					if (_logger.IsActive)
						_logger.Close();
				}
			}
		}

		public void StopLoggingNow()
		{
			// Closes the log first, so the OnProfileChanged fired by clearing the flag finds the
			// logger already inactive.
			if (_logger.IsActive) _logger.Close();
			if (CurrentProfile.LoggingEnabled)
				CurrentProfile.LoggingEnabled = false;
		}

		public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
		{
			return new SettingsControl(this);
		}

		// =====================================================================
		// Hot path
		// =====================================================================

		public void DataUpdate(PluginManager pluginManager, ref GameData data)
		{
			// Set by End, so updates that arrive during teardown do nothing.
			if (_disposed) return;

			if (!_gate.IsEnabled("emit"))
				return;

			if (_settingsDirty)
			{
				var sinceDirty = (DateTime.UtcNow - _lastDirtyAt).TotalSeconds;
				if (sinceDirty >= AutoSaveDebounceSeconds)
				{
					// Cleared before the save is queued, so a change made during the save marks
					// the settings dirty again and gets its own save; a failed save marks them
					// dirty again too, and is retried a second later.
					_settingsDirty = false;
					// Holds the same Settings object, so the save writes whatever state it has
					// when the work item runs.
					var snapshot = Settings;
					System.Threading.ThreadPool.QueueUserWorkItem(_ =>
					{
						// Under the settings lock, so a profile added for a new game waits for the save.
						try { lock (_settingsLock) this.SaveCommonSettings("Settings", snapshot); }
						catch (Exception ex)
						{
							_lastDirtyAt = DateTime.UtcNow;
							_settingsDirty = true;
							LogErrorRateLimited("autosave failed: " + ex.Message);
						}
					});
				}
			}

			// Nothing is sent without fresh game data; the watchdog then takes over after its
			// timeout.
			if (!data.GameRunning || data.NewData == null) return;

			var gameName = data.GameName ?? "_default";
			if (gameName != CurrentGameName)
			{
				CurrentGameName = gameName;
				CurrentProfile = GetOrCreateProfile(gameName);
				// Reset is called on a switch so the mapper starts the new game afresh.
				_mapper.Reset();
				SimHub.Logging.Current.Info($"DrareNex: switched to profile {gameName}");
			}

			var profile = CurrentProfile;
			// A disabled profile sends nothing, and the watchdog sends neutral packets instead.
			if (!profile.Enabled) return;

			var raw = data.NewData;
			var now = DateTime.UtcNow;

			// Capture raw values BEFORE any conversion so the dashboard can
			// show us exactly what SimHub feeds in.
			_lastSpeedKmh = MotionMapper.Safe(raw.SpeedKmh);
			_lastMovingTime = now;
			_lastYawWorldRaw = MotionMapper.Safe(raw.OrientationYawWorld);
			_lastPitchRaw = MotionMapper.Safe(raw.OrientationPitch);
			_lastRollRaw = MotionMapper.Safe(raw.OrientationRoll);
			// Orientation in degrees, scaled by the per-axis handling gain.
			double degreesFactor = profile.OrientationInDegrees ? 1.0
			                      : 57.29577951308232;
			// These used values feed only the dashboard and the log; the mapper receives the raw
			// data and the profile separately.
			_lastYawUsedDeg   = _lastYawWorldRaw * degreesFactor * profile.HandlingYawGain;
			_lastPitchUsedDeg = _lastPitchRaw   * degreesFactor * profile.HandlingPitchGain;
			_lastRollUsedDeg  = _lastRollRaw    * degreesFactor * profile.HandlingRollGain;
			// A missing acceleration channel reads as 0 before it passes through Safe.
			_lastSurge = MotionMapper.Safe(raw.AccelerationSurge ?? 0.0);
			_lastSway  = MotionMapper.Safe(raw.AccelerationSway  ?? 0.0);
			_lastHeave = MotionMapper.Safe(raw.AccelerationHeave ?? 0.0);
			_lastRpmsRaw = MotionMapper.Safe(raw.Rpms);
			_lastMaxRpmRaw = MotionMapper.Safe(raw.CarSettings_MaxRPM);
			// With 6000 RPM and a max of 8000 this gives 0.75; a max of 0 gives 0 rather than
			// dividing by zero.
			_lastRpmRatio = _lastMaxRpmRaw > 0.0 ? _lastRpmsRaw / _lastMaxRpmRaw : 0.0;
			_lastGearRaw = raw.Gear ?? "";

			var motion = _mapper.Map(raw, profile, now, _startTime);

			// Record reverse + sent-speed diagnostics for the dashboard.
			_lastReverse = motion.IsReverse;
			_lastSentSpeed = motion.SpeedMs;
			_lastEngineRateSent = motion.EngineRateScaled;
			_lastVelX = motion.VelocityX;
			_lastVelY = motion.VelocityY;
			_lastVelZ = motion.VelocityZ;
			_lastCarVelLong = motion.CarVelLong;
			_lastCarVelLat = motion.CarVelLat;
			_lastCarVelVert = motion.CarVelVert;
			_lastEngineRateRatio = _lastMaxRpmRaw > 0.0 ? _lastRpmsRaw / _lastMaxRpmRaw : 0.0;

			// A send failure is logged, at most once per 5 s, and does not stop the update.
			SendPacket(_encoder.Encode(motion));

			// Stamped only after a frame has been sent, so the watchdog measures the gap since the
			// last real packet.
			_lastDataUpdate = now;
			HandleLogging(raw, profile, gameName, data.GameRunning, motion);
		}

		/// <summary>
		/// Opens or closes the log to match the profile and then writes one row. A failed open is
		/// retried on every update while logging stays wanted.
		/// </summary>
		private void HandleLogging(StatusDataBase d, GameProfile profile, string gameName, bool gameRunning, in MotionState state)
		{
			var wanted = profile.LoggingEnabled;
			if (wanted && !_logger.IsActive)
			{
				try { _logger.Open(); }
				catch (Exception ex) { LogErrorRateLimited("log open failed: " + ex.Message); }
			}
			else if (!wanted && _logger.IsActive)
			{
				_logger.Close();
			}

			if (_logger.IsActive)
			{
				try
				{
					_logger.WriteRow(d, profile, gameName, gameRunning,
						_lastYawUsedDeg, _lastPitchUsedDeg, _lastRollUsedDeg,
						state, state.EngineRateScaled);
				}
				catch (Exception ex) { LogErrorRateLimited("log write failed: " + ex.Message); }
			}
		}

		private void SendPacket(byte[] packet)
		{
			// The unlocked check skips the lock cheaply after teardown. The check under the lock
			// catches an End that ran in between, because End nulls _udp inside the same lock.
			if (_disposed) return;
			lock (_udpLock)
			{
				if (_disposed || _udp == null || _endpoint == null) return;
				try
				{
					_udp.Send(packet, packet.Length, _endpoint);
					Interlocked.Increment(ref _packetsSent);
				}
				catch (Exception ex)
				{
					LogErrorRateLimited($"UDP send failed: {ex.Message}");
				}
			}
		}

		// =====================================================================
		// Watchdog — neutral packet when no DataUpdate arrives.
		// =====================================================================

		private void WatchdogTick(object state)
		{
			if (_disposed) return;
			// Before the first frame no neutral packets are sent, so the seat is left alone until
			// a game has driven it.
			if (_lastDataUpdate == DateTime.MinValue) return; // no game yet
			var gap = (DateTime.UtcNow - _lastDataUpdate).TotalSeconds;
			// A frame 0.6 s ago exceeds the 0.5 s timeout, so a neutral packet goes out on this
			// tick and on each tick after until frames resume.
			if (gap < WatchdogTimeoutSeconds) return;
			SendPacket(_neutralPacket);
			Interlocked.Increment(ref _watchdogPackets);
		}

		private void LogErrorRateLimited(string msg)
		{
			var now = DateTime.UtcNow;
			// Any message within 5 s of the last logged one is dropped, even if its text differs.
			if ((now - _lastErrorLog).TotalSeconds < ErrorLogIntervalSeconds) return;
			_lastErrorLog = now;
			SimHub.Logging.Current.Error($"DrareNex: {msg}");
		}

		// =====================================================================
		// Teardown
		// =====================================================================

		public void End(PluginManager pluginManager)
		{
			SimHub.Logging.Current.Info($"DrareNex: stopping after {PacketsSent} packets");
			// Set before the resources are released, so the timer and DataUpdate return early
			// instead of touching them.
			_disposed = true;
			_watchdog?.Dispose();
			_watchdog = null;
			_logger.Dispose();
			// Unsubscribes so later profile edits no longer mark settings dirty.
			foreach (var p in Settings.Profiles.Values)
				p.PropertyChanged -= OnProfileChanged;
			try { this.SaveCommonSettings("Settings", Settings); }
			catch (Exception ex) { SimHub.Logging.Current.Error("DrareNex: final settings save failed: " + ex.Message); }
			// Closing under the lock lets any send in progress finish first; SendPacket then sees
			// _udp as null.
			lock (_udpLock)
			{
				_udp?.Close();
				_udp = null;
			}
		}

		public void SaveSettings()
		{
			// The dirty flag is cleared only after the save succeeds; a failure leaves it set for
			// the next autosave.
			try { lock (_settingsLock) this.SaveCommonSettings("Settings", Settings); _settingsDirty = false; }
			catch (Exception ex) { LogErrorRateLimited("manual save failed: " + ex.Message); }
		}
	}
}
