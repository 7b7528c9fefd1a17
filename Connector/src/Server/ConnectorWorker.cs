using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Connector.Server
{
	/// <summary>
	/// Server side of a connector process: reads RUN/EXIT commands from stdin, calls the registered
	/// service and writes RESULT/ERROR replies to stdout (the protocol of ConnectorClient).
	/// </summary>
	public class ConnectorWorker : ConnectorBase, IConnectorWorker
	{
		/// <summary>
		/// service interface full name => interface type and factory (run per command)
		/// </summary>
		readonly Dictionary<string, KeyValuePair<Type, Func<IConnectorWorker, object>>> services = new(StringComparer.Ordinal);

		TextWriter errorWriter = TextWriter.Synchronized(Console.Error);

		/// <summary>
		/// time the client's stderr reader gets to take a fatal line before stdout closes
		/// </summary>
		static readonly TimeSpan FatalExitDelay = TimeSpan.FromMilliseconds(500);

		/// <summary>
		/// зарегистрировать сервис; фабрика вызывается для каждой команды
		/// </summary>
		public void RegisterService<T>(Func<IConnectorWorker, T> serviceFactory) where T : class
		{
			if (serviceFactory is null)
				throw new ArgumentNullException(nameof(serviceFactory));

			services[typeof(T).FullName] = new KeyValuePair<Type, Func<IConnectorWorker, object>>(typeof(T), w => serviceFactory(w));
		}

		/// <summary>
		/// новый экземпляр зарегистрированного сервиса
		/// </summary>
		public T GetServiceInstance<T>() where T : class
		{
			if (!services.TryGetValue(typeof(T).FullName, out var service))
				throw new InvalidOperationException($"service '{typeof(T).FullName}' is not registered");

			return (T)service.Value(this);
		}

		/// <summary>
		/// обработка команд до EXIT или конца stdin
		/// </summary>
		public void Run(string[] args)
		{
			// The client writes UTF-8 with a byte-order mark first; the reader drops it.
			var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), true);
			var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
			var error = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };

			AppDomain.CurrentDomain.UnhandledException += (s, e) => WriteFatal(e.ExceptionObject as Exception);

			Run(input, output, error);
		}

		internal void Run(TextReader input, TextWriter output, TextWriter error)
		{
			errorWriter = TextWriter.Synchronized(error);

			// Stray Console output of a service goes to stderr, so stdout carries replies only.
			Console.SetOut(errorWriter);
			Console.SetError(errorWriter);

			try
			{
				while (true)
				{
					var header = input.ReadLine();
					if (header is null)
						break;

					if (header.Length == 0)
						continue;

					var command = ConnectorCommand.Parse(header);
					if (command is null)
						throw new InvalidDataException($"unsupported command header: '{header}'");

					if (command.Command == "EXIT")
						break;

					if (command.Command != "RUN")
						throw new InvalidDataException($"unsupported command: '{command.Command}'");

					var data = ReadData(input, command.DataLength);

					WriteReply(output, ProcessCommand(command.Params, data, out var reply), reply);
				}
			}
			catch (Exception exception)
			{
				// The stream is out of step or a service cannot be served: the process ends.
				WriteFatal(exception);
				Thread.Sleep(FatalExitDelay);
				return;
			}
			finally
			{
				BeforeApplicationClosing();
			}
		}

		static string ReadData(TextReader input, int? dataLength)
		{
			if (!(dataLength > 0))
				return null;

			var buffer = new char[dataLength.Value];
			var offset = 0;
			while (offset < buffer.Length)
			{
				var len = input.Read(buffer, offset, buffer.Length - offset);
				if (len <= 0)
					throw new EndOfStreamException($"command data ended after {offset} of {buffer.Length} chars");

				offset += len;
			}

			return new string(buffer);
		}

		/// <summary>
		/// RESULT with the serialized return value, or ERROR with CommandProcessingError
		/// </summary>
		string ProcessCommand(ConnectorCommand.ConnectorCommandParams commandParams, string data, out string reply)
		{
			var serviceName = commandParams?.ServiceName;
			if (serviceName is null || !services.TryGetValue(serviceName, out var service))
				throw new InvalidOperationException($"service '{serviceName}' is not served by this connector");

			try
			{
				var args = data is null ? new string[0] : JsonConvert.DeserializeObject<string[]>(data, JsonConvertSettings) ?? new string[0];

				var method = new[] { service.Key }.Concat(service.Key.GetInterfaces())
					.SelectMany(t => t.GetMethods())
					.FirstOrDefault(m => m.Name == commandParams.MethodName && m.GetParameters().Length == args.Length)
					?? throw new MissingMethodException($"method '{serviceName}.{commandParams.MethodName}' with {args.Length} parameter(s) not found");

				var parameters = method.GetParameters();
				var values = new object[args.Length];
				for (var i = 0; i < args.Length; i++)
					values[i] = JsonConvert.DeserializeObject(args[i], parameters[i].ParameterType, JsonConvertSettings);

				// New service instance per command.
				var instance = service.Value(this);
				object result;
				try
				{
					result = method.Invoke(instance, values);
				}
				catch (TargetInvocationException exception) when (exception.InnerException != null)
				{
					ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
					throw;
				}

				reply = method.ReturnType == typeof(void) ? null : SerializeObject(result);
				return "RESULT";
			}
			catch (Exception exception)
			{
				reply = SerializeObject(new CommandProcessingError { Message = exception.Message, DetailedInfo = exception.ToString() });
				return "ERROR";
			}
		}

		static void WriteReply(TextWriter output, string command, string data)
		{
			output.WriteLine(new ConnectorCommand(command, null, data?.Length).BuildHeader());
			if (data is not null)
				output.Write(data);

			output.Flush();
		}

		void WriteFatal(Exception exception)
		{
			if (exception is null)
				return;

			// First line is the message, the rest the details (ConnectorClient splits them).
			WriteLine(FatalMarker, exception.Message + Environment.NewLine + exception);
		}

		void WriteLine(string marker, string text)
		{
			try
			{
				errorWriter.WriteLine(marker + EncodeWritableMessage(text));
				errorWriter.Flush();
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// сообщение о ходе выполнения текущей команды (stderr, MessageMarker)
		/// </summary>
		public void WriteMessage(string message)
		{
			WriteLine(MessageMarker, message);
		}

		/// <summary>
		/// вызывается при EXIT или закрытии stdin
		/// </summary>
		protected virtual void BeforeApplicationClosing()
		{
		}

		public static string SerializeObject(object value)
		{
			return JsonConvert.SerializeObject(value, JsonConvertSettings);
		}

		public static T DeserializeObject<T>(string value)
		{
			return JsonConvert.DeserializeObject<T>(value, JsonConvertSettings);
		}
	}
}
