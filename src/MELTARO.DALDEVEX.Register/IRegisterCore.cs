using System;
using System.Collections.Generic;
using MELTARO.DALDEVEX.Common;
using System.Collections.ObjectModel;
using MELTARO.DALDEVEX.Register.Helpers;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.Agent.FR.Declarations;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Register core state,
	/// </summary>
	public interface IRegisterCore : IDisposable
	{
		/// <summary>
		/// Gets main core state.
		/// </summary>
		CoreRegisterState MainState { get; }

		/// <summary>
		/// Sets cloud interface
		/// </summary>
		CloudClient.ICloudService Cloud { set; }

		string CiPattern { get; }
		string TnPattern { get; }

		/// <summary>
		/// Gets register number
		/// </summary>
		string RegisterNumber { get; }

		/// <summary>The file name of the key, the DALDEVEX currently is used.</summary>
		string KeyFilename { get; set; }

		/// <summary>
		/// Gets and sets register file name
		/// </summary>
		string RegisterFileName1 { get; set; }

		/// <summary>
		/// Gets and sets register file name instance.
		/// </summary>
		string RegisterFileName2 { get; set; }

		/// <summary>
		/// Gets and sets export file name.
		/// </summary>
		string ExportPath { get; set; }
		/// <summary>
		/// Gets the free space (in bytes) that is available on the disk where register files are stored.
		/// </summary>
		long FreeSpaceOnDisk { get; }

		bool CloudActive { get; }
		string CloudActiveState { get; }
		string CloudDiagDns { get; }
		string CloudDiagRoute { get; }
		string CloudDiagHttp { get; }

		/// <summary>
		/// This flag can be set as well as read, like CloudEnabled below.
		/// </summary>
		bool KeySecurity { get; set; }

		bool CloudEnabled { get; set; }
		int MaxAttachmentSize { get; set; }
		long DataFileSize { get; }
		double Level { get; }
		bool CloudConnectionActive { get; }
		bool HeartbeatActive { get; }
		bool LevelWarningActive { get; }
		bool OfflineWarningActive { get; }
		/// <summary>
		/// Update and shutdown warnings can be set from outside, but the level and offline warnings
		/// are read-only.
		/// </summary>
		bool UpdateWarningActive { get; set; }
		bool UpdateReadyToInstall { get; set; }
		bool ShutdownWarningActive { get; set; }
		/// <summary>
		/// The state of the register in active mode. 
		/// </summary>
		RegisterState ActiveState { get; }


		/// <summary>
		/// Gets the service name.
		/// </summary>
		string ServiceName { get; }

		/// <summary>
		/// Gets the rounded reference time.
		/// </summary>
		string RoundedReferenceTime { get; }

		/// <summary>
		/// Gets the reference date and time.
		/// </summary>
		DateTimeOffset ReferenceDateTimeOffset { get; }

		/// <summary>
		/// Gets the instance id of the current core session.
		/// </summary>
		Guid InstanceId { get; }

		/// <summary>
		/// Downloads the update to a temp file and returns the bytes.
		/// </summary>
		/// <param name="requiredVersion">The required version.</param>
		/// <param name="expectedLength">The expected length.</param>
		byte[] DownloadUpdate(string requiredVersion, int expectedLength);

		/// <summary>
		/// Sets the default partner that should be used for queries.
		/// </summary>
		/// <param name="activePartner"></param>
		void SetActiveDaldevexPartner(CloudClient.PartnerDaldevexServerInfo activePartner);


		/// <summary>
		/// Occurs when the active state has been changed.
		/// </summary>
		event Action<RegisterState> ActiveStateChanged;


		/// <summary>
		/// Prepares the installation by closing all EFRs.
		/// </summary>
		void PrepareInstallUpdate();

		/// <summary>
		/// Allows the transition to the Ready state.
		/// </summary>
		void AllowTransitToReady();

		/// <summary>
		/// Updates the state of a given subregister with the data of the heartbeat.
		/// </summary>
		/// <param name="subid">The subid.</param>
		/// <param name="data">The heartbeat data.</param>
		/// <remarks>called very frequently after a subregister pinged</remarks>
		void UpdateSubRegisterStatus(string subid, HeartbeatData data);

		/// <summary>
		/// This method should be called only when the current device (register) is finished
		/// with the initialisation and ready to accept requests but this device (register) is
		/// not a subregister.
		/// </summary>
		string RegisterSubRegister();

		/// <summary>
		/// The reserved serials come back as ints for the given subid, and amount is the number
		/// requested.
		/// </summary>
		Collection<int> ReserveFnSerials(string subid, int amount);

		/// <summary>
		/// This batch overload puts several serials into the pool for one subregister, and the
		/// overload below adds a single serial.
		/// </summary>
		void AddToPool(Collection<string> serials, string subid);

		void AddToPool(string serial, string subId);

		string ReloadConfig();

		/// <summary>
		/// These two events use EventHandler arguments, unlike ActiveStateChanged, which is a plain
		/// Action.
		/// </summary>
		event EventHandler<UpdateDataEventArgs> StartUpdateProcedure;

		event EventHandler<LoggingEventArgs> Logging;

		void IssueHeartbeat();

		/// <summary>
		/// Unlike Start and Stop, these variants report their outcome as a bool.
		/// </summary>
		bool CheckedStart();

		bool CheckedStop();

		/// <summary>
		/// Starts the register workflow inside the current thread. </summary>
		/// <param name="autoTransitToReady">
		/// If <c>true</c>, the core transits after short initialisation directly into the ready mode.
		/// </param>
		void Start(bool autoTransitToReady);

		/// <summary>Starts the register workflow inside the current thread.</summary>
		/// <param name="startUpProgressDelegate">
		/// 	<para>The progress delegate for StartUp progress reporting.</para>
		/// </param>
		/// <returns>
		/// 	<para> True if is started</para>
		/// </returns>
		bool Start(Action<int> startUpProgressDelegate);

		/// <summary>
		/// This method starts the register workflow inside the current thread. </summary>
		/// <param name="startUpProgressDelegate">
		/// The progress delegate for StartUp progress reporting. 
		/// </param>
		/// <param name="autoTransitToReady">
		/// If <c>true</c>, the core transits after short initialisation directly into the ready mode.
		/// </param>
		/// <returns>
		/// True if is started
		/// </returns>
		bool Start(Action<int> startUpProgressDelegate, bool autoTransitToReady);

		/// <summary>Stops the register workflow.</summary>
		void Stop();

		/// <summary>Determines whether there is enough space for further DALDEVEX entries.</summary>
		/// <param name="neededSpace">The needed space.</param>
		/// <returns>
		/// 	<c>True</c> if there is enough space that satifies requirements; otherwise <c>False</c>
		/// </returns>
		bool CanEntry(int neededSpace);

		/// <summary>
		/// Renews the instance id for the current core session.
		/// </summary>
		void RenewInstanceId();

		/*======= HERE FOLLOWS CORE FUNCTIONALITY ==============================*/

		/// <summary>
		/// Activates the DALDEVEX device with the given RA number.
		/// </summary>
		/// <param name="raNumber">The RA number.</param>
		RegisterResponse Activate(string raNumber);

		/// <summary>
		/// Sub activates the specified subid. 
		/// </summary>
		/// <param name="subid">The subid.</param>
		/// <returns>activates a subregister with valid RA number in local register</returns>
		RegisterResponse SubActivate(string subid);

		/// <summary>
		/// Gets the sharing/sync-state of a particular DALDEVEX transaction.
		/// </summary>
		/// <param name="sequenceNumber">The sequence number.</param>
		/// <returns>RecordState structure filled with values</returns>
		RecordState GetRecordState(uint sequenceNumber);

		/// <summary>
		/// Executes a register action on this device instance with the given command parameters.
		/// </summary>
		/// <param name="cparameters">The command parameters needed for "register"</param>
		/// <returns>A RegisterResponse with a dynamic body for all relevant data of the executed action</returns>
		RegisterResponse RegisterTransaction(Collection<CommandParameter> cparameters);

		/// <summary>
		/// This overload also carries binary content for the entry; the one above has no binary
		/// part.
		/// </summary>
		RegisterResponse RegisterTransaction(Collection<CommandParameter> cparameters, byte[] binaryData);

		RegisterResponse FixFnForTransaction(Collection<CommandParameter> cparameters);

		/// <summary>
		/// References take binary content the same way as the transaction overload above.
		/// </summary>
		RegisterResponse RegisterReference(Collection<CommandParameter> cparameters, byte[] binaryData);


		/// <summary>
		/// The throttling value is always assigned, as an out parameter must be, even when no codes
		/// are returned.
		/// </summary>
		string[] GetWarningCodes(out TimeSpan throttling);

		/// <summary>
		/// The attachment content is passed as a byte array next to the command parameters.
		/// </summary>
		RegisterResponse RegisterAttachment(Collection<CommandParameter> cparameters, byte[] data);

		RegisterRetrieveResponse GetDecryptionKey(uint sq);

		RegisterRetrieveResponse GetDecryptedDetailData(uint sq);

		/// <summary>
		/// Gets last transaction as inforamtion collection.
		/// </summary>
		/// <param name="maxEntries">The max entries.</param>
		ICollection<RegisterRecord> GetLastTransactions(
			int maxEntries = 5, // 5 entries is the default value for now. 
			string ciLimit = null,
			DateTime? onDate = null,
			DateTime? beforeDate = null,
			DateTime? sinceDate = null,
			string commandType = null,
			int? startSq = null, int? finalsq = null
			);

		/// <summary>
		/// Registers a logging event.
		/// </summary>
		/// <param name="logSourceType">Type of the log source.</param>
		/// <param name="logCode">The log code.</param>
		/// <param name="parameters">The parameters.</param>
		RegisterResponse LogEvent(string logSourceType, string logCode, ICollection<CommandParameter> parameters);

		/// <summary>
		/// Registers a logging event with attached log data.
		/// </summary>
		/// <param name="logSourceType">Type of the log source.</param>
		/// <param name="logCode">The log code.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="binaryData">The binary data.</param>
		RegisterResponse LogEvent(string logSourceType, string logCode, ICollection<CommandParameter> parameters,
			byte[] binaryData);

		/// <summary>
		/// Gets the registration data file.
		/// </summary>
		RegisterRetrieveResponse GetRegmain();

		/// <summary>
		/// Sets the registration data file.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="force">if set to <c>true</c> [force].</param>
		void SetRegmain(byte[] data, bool force);

		/// <summary>
		/// The items are Outstanding command lines to replay upstream, each carrying a uint
		/// SequenceNumber of the same type that OutstandingValidation takes.
		/// </summary>
		List<Outstanding> GetOutstandingCommandLines(bool addOfflineParameters);

		void OutstandingValidation(uint sequenceNumber);

		PublicKeyState GetPublicKeyState(string xid, string yid);
	}
}
