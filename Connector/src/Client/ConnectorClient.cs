/*
 * Runs a connector executable as a child process and exchanges commands with it over redirected
 * standard streams. Each request is a header line plus an optional JSON body whose character count
 * travels in the header, and the reply comes back the same way on standard output. Standard error
 * is read in the background by an event handler that stores fatal and message lines in fields; the
 * command methods reset those fields before sending and check them after the reply. StartProcess
 * must run before any command, and Dispose sends EXIT, waits, then kills if needed. IsHang,
 * TryTerminateHangProcess and a reference count that raises OnFreeReference at zero let the owner
 * detect stuck processes and release the client.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Connector.Tools;

namespace Connector.Client
{
	/// <summary>
	/// клиент обработчика коннектора
	/// </summary>
	public class ConnectorClient : ConnectorBase, IDisposable
	{
		/// <summary>
		/// Path of the executable started by StartProcess; null is rejected in the constructor, and
		/// ModuleName is derived from it.
		/// </summary>
		readonly string modulePath;

		/// <summary>
		/// Null until StartProcess and again after WaitForExitConnectorProcess; a second
		/// StartProcess while it is set throws.
		/// </summary>
		Process connectorProcess;

		/// <summary>
		/// Makes Dispose(bool) run Close at most once.
		/// </summary>
		bool disposed;

		/// <summary>
		/// UTF-8 writer over the child's stdin; the stderr handler sets it to null when stderr
		/// closes, which SendCommand then treats as "process is not running".
		/// </summary>
		StreamWriter connectorProcessStandardInput;

		/// <summary>
		/// загрузчик коннектора
		/// </summary>
		/// <param name="modulePath">
		/// путь к исполняемому файлу коннектора
		/// </param>
		public ConnectorClient(string modulePath)
		{
			this.modulePath = modulePath ?? throw new ArgumentNullException(nameof(modulePath));
			// Collects MESSAGE lines from stderr; PrepareCommandData clears it before each
			// command.
			processingMessages = new StringBuilder();
		}

		/// <summary>
		/// запуск процесса
		/// </summary>
		public void StartProcess()
		{
			if (connectorProcess != null)
				throw new ConnectorException("connector process is already initialized", ConnectorExceptionCode.Processing);

			if (!File.Exists(modulePath))
				throw new ConnectorException($"module not found: '{modulePath}', current directory: '{Directory.GetCurrentDirectory()}'", ConnectorExceptionCode.Processing);

			connectorProcess = new Process();

			connectorProcess.StartInfo.FileName = modulePath;

			connectorProcess.StartInfo.CreateNoWindow = true;
			// Stream redirection in Process requires UseShellExecute to be false.
			connectorProcess.StartInfo.UseShellExecute = false;
			connectorProcess.StartInfo.RedirectStandardInput = true;
			connectorProcess.StartInfo.RedirectStandardOutput = true;
			connectorProcess.StartInfo.RedirectStandardError = true;
			// Reply lengths are counted in characters after this UTF-8 decoding, since RunCommand
			// reads into a char buffer.
			connectorProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;
			connectorProcess.StartInfo.StandardErrorEncoding = Encoding.UTF8;

			// The handler is attached before BeginErrorReadLine, which is what starts raising
			// ErrorDataReceived.
			connectorProcess.ErrorDataReceived += ConnectorProcess_ErrorDataReceived;

			connectorProcess.Start();

			// From here stderr lines arrive on another thread, so the handler can write
			// exceptionMessage while a command thread is reading the reply.
			connectorProcess.BeginErrorReadLine();

			connectorProcessStandardInput = new StreamWriter(connectorProcess.StandardInput.BaseStream, Encoding.UTF8);

			// Starts the clock that IsHang compares against.
			lastActivityUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// имя модуля
		/// </summary>
		public string ModuleName => Path.GetFileNameWithoutExtension(modulePath);

		/// <summary>
		/// PID процесса обработчика, если запущен
		/// </summary>
		public int? ProcessId
		{
			get
			{
				// Local copy so a concurrent WaitForExitConnectorProcess nulling the field cannot
				// break the checks below.
				var process = connectorProcess;

				try
				{
					// HasExited or Id can throw for a process in an unusable state; any exception
					// yields null instead.
					return process is not null && !process.HasExited ? process.Id : default(int?);
				}
				catch
				{
					return default(int?);
				}
			}
		}

		/// <summary>
		/// истек ли таймаут выполнения запроса
		/// </summary>
		/// <param name="workTimeout">таймаут выполнения запроса</param>
		/// <returns>true, если обработчик запущен и с последней активности прошло больше workTimeout</returns>
		public bool IsHang(TimeSpan workTimeout)
		{
			var process = connectorProcess;
			if (process is null)
				return false;

			try
			{
				if (process.HasExited)
					return false;
			}
			catch
			{
				return false;
			}

			// lastActivityUtc is set only at start and when a command is prepared, so this
			// measures time since the last command was sent. With a 20-minute timeout and a
			// command sent 21 minutes ago, the result is true.
			return DateTime.UtcNow - lastActivityUtc > workTimeout;
		}

		/// <summary>
		/// немедленное убийство процесса обработчика
		/// </summary>
		/// <param name="error">описание ошибки, если не удалось убить</param>
		/// <returns>true, если процесс завершен</returns>
		public bool TryTerminateHangProcess(out string error)
		{
			// No process, or one already exited, counts as terminated.
			error = null;
			var process = connectorProcess;
			if (process is null)
				return true;

			try
			{
				// An exception here is ignored and the code falls through to Kill.
				if (process.HasExited)
					return true;
			}
			catch
			{
			}

			try
			{
				// Waits up to ConnectorProcessExitWaitTimeoutMs (10000 ms unless changed) after
				// Kill before checking again.
				process.Kill();
				process.WaitForExit(ConnectorProcessExitWaitTimeoutMs);
				if (process.HasExited)
					return true;
			}
			catch (Exception exception)
			{
				// Kept so that taskkill failure text is appended to it rather than replacing it.
				error = exception.Message;
				// fallback: taskkill by pid
			}

			// Reached when Kill threw or the process was still alive after the wait.
			return TryTaskKill(process, ref error);
		}

		/// <summary>
		/// Runs taskkill with /F /T against the PID, a forced kill of the process tree; error
		/// accumulates text on each failure and is cleared on success.
		/// </summary>
		bool TryTaskKill(Process process, ref string error)
		{
			int pid;
			try
			{
				pid = process.Id;
			}
			catch (Exception exception)
			{
				// A null error interpolates as empty, so the result becomes "; can't read pid: …".
				error = $"{error}; can't read pid: {exception.Message}";
				return false;
			}

			try
			{
				using var taskkill = new Process();
				taskkill.StartInfo.FileName = "taskkill.exe";
				taskkill.StartInfo.Arguments = $"/F /T /PID {pid}";
				taskkill.StartInfo.CreateNoWindow = true;
				taskkill.StartInfo.UseShellExecute = false;
				taskkill.StartInfo.RedirectStandardOutput = true;
				taskkill.StartInfo.RedirectStandardError = true;

				taskkill.Start();
				// Both output streams are read to the end before waiting, so this blocks until
				// taskkill closes them.
				var stderr = taskkill.StandardError.ReadToEnd();
				taskkill.StandardOutput.ReadToEnd();
				taskkill.WaitForExit(ConnectorProcessExitWaitTimeoutMs);

				// Success requires both an exit within the timeout and exit code 0.
				if (taskkill.HasExited && taskkill.ExitCode == 0)
				{
					error = null;
					return true;
				}

				// "n/a" marks a taskkill that is still running after the wait.
				var code = taskkill.HasExited ? taskkill.ExitCode.ToString() : "n/a";
				error = error + $"; taskkill exit code {code}: " + stderr?.Trim();
				return false;
			}
			catch (Exception exception)
			{
				error = error + $"; taskkill failed: {exception.Message}";
				return false;
			}
		}

		/// <summary>
		/// Runs on the stderr reader thread; Data is null when stderr reaches end of stream.
		/// </summary>
		void ConnectorProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if(e.Data is null)
			{
				// Closing and nulling the writer makes later SendCommand calls fail with "process
				// is not running".
				Safe.Execute(() => connectorProcessStandardInput?.Close());

				connectorProcessStandardInput = null;

				return;
			}
			if (e.Data.StartsWith(FatalMarker, StringComparison.InvariantCulture))
			{
				var exceptionData = DecodeWritableMessage(e.Data.Substring(FatalMarker.Length));
				// Splits on both CR and LF, so for "Boom\r\n at X" the message is "Boom" and the
				// full text goes to details. A payload starting with a line break gives an empty
				// but non-null message, which still counts as an error.
				exceptionMessage = exceptionData.Split(Environment.NewLine.ToCharArray()).First();
				exceptionDetails = exceptionData;

				return;
			}

			// Lines with neither marker are dropped.
			if (e.Data.StartsWith(MessageMarker, StringComparison.InvariantCulture))
			{
				var msgData = DecodeWritableMessage(e.Data.Substring(MessageMarker.Length));
				processingMessages.AppendLine($"MESSAGE: {msgData}");
			}
		}

		/// <summary>
		/// выполнить команду обработчика
		/// </summary>
		/// <typeparam name="TResult">тип результата</typeparam>
		/// <param name="serviceName">имя сервиса</param>
		/// <param name="methodName">имя метода</param>
		/// <param name="methodParams">параметры метода</param>
		/// <returns>результат выполнения команды</returns>
		public TResult RunCommand<TResult>(string serviceName, string methodName, params object[] methodParams)
		{
			// Resets per-command state and builds the RUN header and JSON body before anything is
			// written.
			PrepareCommandData(serviceName, methodName, methodParams, out var commandObj, out var data);

			SendCommand(commandObj.BuildHeader(), data);

			// Blocks until the child writes a header line; null means stdout was closed.
			var resultHeader = connectorProcess.StandardOutput.ReadLine();

			if (resultHeader is null)
			{
				// A fatal line already captured from stderr is reported in preference to the state
				// checks below.
				if (exceptionMessage != null)
					throw new ConnectorException(exceptionMessage, ConnectorExceptionCode.Fatal, exceptionDetails);

				// The first matching check picks the text; for example, an exited process gives
				// "command processing error :process is not running".
				var problemDescription = "unknown error";
				if (connectorProcess is null)
					problemDescription = "process is not started";
				else if (connectorProcess.HasExited)
					problemDescription = "process is not running";
				else if (connectorProcessStandardInput is null)
					problemDescription = "process is not running, connectorProcessStandardInput is null";

				throw new ConnectorException("command processing error :" + problemDescription, ConnectorExceptionCode.Fatal, exceptionDetails);
			}

			ConnectorCommand resultCommand = ConnectorCommand.Parse(resultHeader);
			string resultData = null;

			// Lifted comparison: a null command, a null length or zero all skip reading a body.
			if (resultCommand?.DataLength > default(int))
			{
				var resultDataBuffer = new char[resultCommand.DataLength.Value];

				var offset = 0;
				// Read can return fewer characters than asked. For a length of 10 it may return 6
				// and then 4, so the loop continues until the buffer is full or the stream ends.
				while (offset < resultDataBuffer.Length)
				{
					var len = connectorProcess.StandardOutput.Read(resultDataBuffer, offset, resultDataBuffer.Length - offset);
					if (len <= 0)
						break;

					offset += len;
				}

				resultData = new string(resultDataBuffer);
			}

			// Checked again after the body, because a fatal line can arrive on stderr while the
			// reply is being read; it overrides any result.
			if (exceptionMessage != null)
				throw new ConnectorException(exceptionMessage, ConnectorExceptionCode.Fatal, exceptionDetails);

			return ProcessResultData<TResult>(resultCommand, resultData);
		}

		/// <summary>
		/// выполнить команду обработчика
		/// </summary>
		/// <typeparam name="TResult">тип результата</typeparam>
		/// <param name="serviceName">имя сервиса</param>
		/// <param name="methodName">имя метода</param>
		/// <param name="methodParams">параметры метода</param>
		/// <returns>результат выполнения команды</returns>
		public async Task<TResult> RunCommandAsync<TResult>(string serviceName, string methodName, params object[] methodParams)
		{
			// Async counterpart of RunCommand; it differs only in that a null header throws the
			// captured fatal message, or a generic one, without diagnosing process state.
			PrepareCommandData(serviceName, methodName, methodParams, out var commandObj, out var data);

			await SendCommandAsync(commandObj.BuildHeader(), data);

			var resultHeader = await connectorProcess.StandardOutput.ReadLineAsync();

			if (resultHeader is null)
				throw new ConnectorException(exceptionMessage ?? "command processing error", ConnectorExceptionCode.Fatal, exceptionDetails);

			ConnectorCommand resultCommand = ConnectorCommand.Parse(resultHeader);
			string resultData = null;

			if (resultCommand?.DataLength > default(int))
			{
				var resultDataBuffer = new char[resultCommand.DataLength.Value];

				var offset = 0;
				while (offset < resultDataBuffer.Length)
				{
					var len = await connectorProcess.StandardOutput.ReadAsync(resultDataBuffer, offset, resultDataBuffer.Length - offset);
					if (len <= 0)
						break;

					offset += len;
				}

				resultData = new string(resultDataBuffer);
			}

			if (exceptionMessage != null)
				throw new ConnectorException(exceptionMessage, ConnectorExceptionCode.Fatal, exceptionDetails);

			return ProcessResultData<TResult>(resultCommand, resultData);
		}

		/// <summary>
		/// Serializes each parameter to its own JSON string, then serializes the array of those
		/// strings. For (5, "a") the body is ["5","\"a\""], and its character count goes into the
		/// header; no parameters give a null body and a null length.
		/// </summary>
		void PrepareCommandData(string serviceName, string methodName, object[] methodParams, out ConnectorCommand command, out string data)
		{
			var commandParams = new ConnectorCommand.ConnectorCommandParams(serviceName, methodName);

			data = methodParams.Length == 0 ? null : JsonConvert.SerializeObject(methodParams.Select(m => JsonConvert.SerializeObject(m, JsonConvertSettings)).ToArray(), JsonConvertSettings);

			command = new ConnectorCommand("RUN", commandParams, data?.Length);

			// Clearing here keeps a fatal line from an earlier command from failing this one, and
			// it restarts the IsHang clock.
			processingMessages.Clear();
			exceptionMessage = exceptionDetails = null;
			lastActivityUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// "RESULT" with no body yields default(TResult); "ERROR" turns an optional
		/// CommandProcessingError body into a CommandError exception; any other command word is a
		/// Processing error.
		/// </summary>
		static TResult ProcessResultData<TResult>(ConnectorCommand resultCommand, string resultData)
		{
			switch (resultCommand.Command)
			{
				case "RESULT":
					if (resultData is null)
						return default;

					return JsonConvert.DeserializeObject<TResult>(resultData, JsonConvertSettings);

				case "ERROR":
					CommandProcessingError commandError = resultData is null ? null : JsonConvert.DeserializeObject<CommandProcessingError>(resultData, JsonConvertSettings);

					throw new ConnectorException(commandError?.Message ?? "error occured while processing command", ConnectorExceptionCode.CommandError, commandError?.DetailedInfo);

				default:
					throw new ConnectorException("unsupported result command: '" + resultCommand.Command + "'", ConnectorExceptionCode.Processing);
			}
		}

		/// <summary>
		/// отправить команду завершения процесса обработчика
		/// </summary>
		protected void SendExitCommand()
		{
			// EXIT carries no parameters and no body.
			var commandObj = new ConnectorCommand("EXIT", null, null);
			SendCommand(commandObj.BuildHeader(), null);
		}

		/// <summary>
		/// отправить команду обработчику
		/// </summary>
		/// <param name="header">заголовок</param>
		/// <param name="data">данные</param>
		protected void SendCommand(string header, string data)
		{
			if (header is null)
				throw new ArgumentNullException(nameof(header));

			// Checks run in order: missing header, then a process that was never started, then an
			// exited process or a closed writer.
			if (connectorProcess is null)
				throw new ConnectorException("process is not strarted", ConnectorExceptionCode.Processing);

			if (connectorProcess.HasExited || connectorProcessStandardInput == null)
				throw new ConnectorException("process is not running", ConnectorExceptionCode.Processing);

			// The header ends with a newline, while the body is written without one; its length is
			// carried in the header.
			connectorProcessStandardInput.WriteLine(header);
			connectorProcessStandardInput.Flush();

			if (data is not null)
			{
				connectorProcessStandardInput.Write(data);
				connectorProcessStandardInput.Flush();
			}
		}

		/// <summary>
		/// отправить команду обработчику
		/// </summary>
		/// <param name="header">заголовок</param>
		/// <param name="data">данные</param>
		protected async Task SendCommandAsync(string header, string data)
		{
			if (header is null)
				throw new ArgumentNullException(nameof(header));

			if (connectorProcess is null)
				throw new ConnectorException("process is not strarted", ConnectorExceptionCode.Processing);

			if (connectorProcess.HasExited || connectorProcessStandardInput == null)
				throw new ConnectorException("process is not running", ConnectorExceptionCode.Processing);

			await connectorProcessStandardInput.WriteLineAsync(header);
			await connectorProcessStandardInput.FlushAsync();

			if (data is not null)
			{
				await connectorProcessStandardInput.WriteAsync(data);
				await connectorProcessStandardInput.FlushAsync();
			}
		}

		/// <summary>
		/// закрытие обработчика коннектора
		/// </summary>
		protected void Close()
		{
			// EXIT is sent only to a live process; the wait below runs in every case and also
			// handles a null process.
			if (connectorProcess?.HasExited == false)
				Safe.Execute(() => SendExitCommand());

			WaitForExitConnectorProcess();
		}

		/// <summary>
		/// закрытие обработчика коннектора
		/// </summary>
		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// закрытие обработчика коннектора
		/// </summary>
		~ConnectorClient()
		{
			// Passes false, so the finalizer only marks the instance disposed and never touches
			// the process.
			Dispose(false);
		}

		/// <summary>
		/// закрытие обработчика коннектора
		/// </summary>
		public virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
				Close();

			disposed = true;
		}

		/// <summary>
		/// Plain counter starting at 0. After Lock, Lock, Unlock, Unlock the event fires on the
		/// second Unlock. An Unlock without a matching Lock takes it to -1 with no event.
		/// </summary>
		int referenceCount;

		/// <summary>
		/// посчитать ссылку на клиент коннектора
		/// </summary>
		public void LockReference()
		{
			++referenceCount;
		}

		/// <summary>
		/// снять ссылку на клиент коннектора
		/// </summary>
		public void UnlockReference()
		{
			if(--referenceCount == 0)
				OnFreeReference?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// когда снимется последняя ссылка
		/// </summary>
		public event EventHandler OnFreeReference;

		/// <summary>
		/// ожидать завершения процесса обработчика
		/// </summary>
		protected int ConnectorProcessExitWaitTimeoutMs = 10000;

		StringBuilder processingMessages;

		/// <summary>
		/// Written by the stderr thread and read by the command methods after each reply.
		/// </summary>
		string exceptionMessage;
		string exceptionDetails;

		DateTime lastActivityUtc = DateTime.UtcNow;

		void WaitForExitConnectorProcess()
		{
			if (connectorProcess is null)
				return;

			// Waits up to the timeout, then kills only if the process has still not exited.
			if (!connectorProcess.WaitForExit(ConnectorProcessExitWaitTimeoutMs))
			{
				if (!connectorProcess.HasExited)
					connectorProcess.Kill();
			}

			// Dropping both references makes ProcessId, IsHang and SendCommand treat the client as
			// not started.
			connectorProcessStandardInput = null;
			connectorProcess = null;
		}
	}
}
