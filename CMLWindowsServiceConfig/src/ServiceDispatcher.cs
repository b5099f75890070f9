/*
 * Connects to two Windows services through ServiceController and restarts one of them on demand.
 * The caller constructs it with a logger, then calls ConnectToServices, which creates a controller
 * per service and probes its status. A failed probe leaves that controller null, so a later
 * restart of that service returns false without doing anything. RestartService picks the service
 * by event source type. A restart stops the service, waits, then starts it and waits again.
 * Dispose releases both controllers.
 */
#region Using

using System;
using System.ServiceProcess;
using System.Windows.Forms;

using AndromedaEventSourceConfig;

using NLog;

#endregion

namespace CMLWindowsServiceConfig
{
	public class ServiceDispatcher : IDisposable
	{
		/// <summary>
		/// Takes the service's display name as {0}. The text asks the user to restart the service
		/// by hand so the new event source settings apply.
		/// </summary>
		private const string ServiceNotRestartedErrorMessageTemplate =
			"При перезапуске службы {0} произошла ошибка. Для того, чтобы изменения параметров источника событий вступили в силу, пожалуйста, перезапустите службу вручную";

		/// <summary>
		/// Null until a connection succeeds, and set back to null after a failed connection or
		/// after Dispose; the restart methods rely on this null check.
		/// </summary>
		private ServiceController _cmlServiceController;
		private ServiceController _jupiterServiceController;
		private Logger _logger;

		/// <summary>
		///     Создает ServiceDispatcher
		/// </summary>
		/// <param name="logger">Используемый логгер</param>
		public ServiceDispatcher(Logger logger)
		{
			_logger = logger;
		}

		/// <summary>
		///     Подключается к службам
		/// </summary>
		public void ConnectToServices()
		{
			ConnectToCmlService();
			ConnectToJupiterService();
		}

		/// <summary>
		///     Пытается подключиться к службе источника событий CML
		/// </summary>
		private void ConnectToCmlService()
		{
			try
			{
				_cmlServiceController = new ServiceController
					{
						ServiceName = Environment.OSVersion.Version.Major > 5 ? "CML Event Source Service" : "CML Event Source"
					};

				// Reading Status makes ServiceController look the service up, and it throws if no
				// such service is installed; the value is read only to force that check.
				ServiceControllerStatus status = _cmlServiceController.Status;

				_logger.Info("Подключен к службе источника событий CML");
			}
			catch (Exception ex)
			{
				_logger.Error("Не удалось подключиться к службе источника событий CML: {0}", ex.Message);
				// Dropping the controller makes RestartCmlService return false instead of acting
				// on a service that could not be found.
				_cmlServiceController?.Dispose();
				_cmlServiceController = null;
			}
		}

		/// <summary>
		///     Пытается подключиться к службе источника событий Юпитер
		/// </summary>
		private void ConnectToJupiterService()
		{
			try
			{
				_jupiterServiceController = new ServiceController { ServiceName = "QuariRo.Jupiter.Server" };

				ServiceControllerStatus status = _jupiterServiceController.Status;

				_logger.Info("Подключен к службе источника событий Юпитер");
			}
			catch (Exception ex)
			{
				_logger.Error("Не удалось подключиться к службе источника событий Юпитер: {0}", ex.Message);
				_jupiterServiceController?.Dispose();
				_jupiterServiceController = null;
			}
		}

		/// <summary>
		///     Перезапускает службу источника событий Юпитер
		/// </summary>
		public bool RestartJupiterService()
		{
			// Only a running service is restarted; a null controller or a stopped, paused or
			// pending service returns false without touching it. Status is read afresh, since the
			// service may have been started or stopped since the tool connected.
			_jupiterServiceController?.Refresh();
			if (_jupiterServiceController != null && _jupiterServiceController.Status == ServiceControllerStatus.Running)
			{
				try
				{
					_logger.Info("Служба источника событий Юпитер останавливается.");
					_jupiterServiceController.Stop();

					// WaitForStatus throws a timeout exception after 60 seconds, which the catch
					// below turns into a message box and a rethrow.
					_jupiterServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));

					_jupiterServiceController.Start();
					_jupiterServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
					_logger.Info("Служба источника событий Юпитер перезапущена.");

					return true;
				}
				catch (Exception)
				{
					string errorMessage = String.Format(
						ServiceNotRestartedErrorMessageTemplate,
						"Источник событий Юпитер");
					                     
					// The message is shown before rethrowing, so the user is told even though the
					// exception still reaches the caller; RestartService does not catch it.
					MessageBox.Show(errorMessage, "Ошибка",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					throw;
				}
			}
			else
			{
				// False means nothing was stopped or started.
				return false;
			}
		}

		/// <summary>
		///     Перезапускает службу источника событий CML
		/// </summary>
		public bool RestartCmlService()
		{
			// The CML restart follows the same steps as the Jupiter one, with the same 60-second
			// waits.
			_cmlServiceController?.Refresh();
			if (_cmlServiceController != null && _cmlServiceController.Status == ServiceControllerStatus.Running)
			{
				try
				{
					_logger.Info("Служба источника событий CML останавливается.");
					_cmlServiceController.Stop();
					_cmlServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));

					_cmlServiceController.Start();
					_cmlServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
					_logger.Info("Служба источника событий CML перезапущена.");

					return true;
				}
				catch (Exception)
				{
					var errorMessage = String.Format(
						ServiceNotRestartedErrorMessageTemplate,
						"Источник событий CML");
					MessageBox.Show(errorMessage, "Ошибка",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					throw;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		///     Освобождает ресурсы
		/// </summary>
		public void Dispose()
		{
			// Each controller is nulled after disposal, so a second Dispose call does nothing.
			if (_cmlServiceController != null)
			{
				_cmlServiceController.Dispose();
				_cmlServiceController = null;
			}

			if (_jupiterServiceController != null)
			{
				_jupiterServiceController.Dispose();
				_jupiterServiceController = null;
			}
		}

		/// <summary>
		///     Перезапускает службу источника событий
		/// </summary>
		/// <param name="eventSourceType"></param>
		public void RestartService(EventSourceType eventSourceType)
		{
			// Any other event source type restarts nothing, and the restart's return value is
			// dropped, so callers cannot tell whether a restart happened.
			if (eventSourceType == EventSourceType.CmlEventSourceType)
			{
				RestartCmlService();
			}
			else if (eventSourceType == EventSourceType.JupiterEventSourceType)
			{
				RestartJupiterService();
			}
		}
	}
}
