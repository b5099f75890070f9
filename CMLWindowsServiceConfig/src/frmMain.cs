/*
 * Lists event-source configurations from the database together with Jupiter configurations, shows
 * the details of the selected one, and lets the user add, edit, delete, enable or disable sources.
 * Every change is written through DBWorker or the edit dialog, then the matching service type is
 * restarted through ServiceDispatcher, and GetEventSources reloads the grid. _configs and
 * _dsEventSource are shared by all handlers. frmMain_Load must run first, because it creates the
 * dispatcher, rebinds the grid to _dsEventSource and does the first load.
 */
using AndromedaEventSourceConfig;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using AndromedaConfigDotNet;

namespace CMLWindowsServiceConfig
{
	public partial class frmMain : Form
	{
		#region Logger

		/// <summary>
		/// Shared by every handler; all caught exceptions are logged here rather than shown to the
		/// user.
		/// </summary>
		private static Logger logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region Fields

		/// <summary>
		/// Null until frmMain_Load runs; every RestartService call in the handlers depends on it
		/// being set.
		/// </summary>
		private ServiceDispatcher _serviceDispatcher;
		/// <summary>
		/// This is a separate instance from the designer's dSEventSource. The grid only shows these
		/// rows because frmMain_Load rebinds the binding source to it.
		/// </summary>
		private DSEventSource _dsEventSource = new DSEventSource();
		/// <summary>
		/// Holds database configs followed by Jupiter configs, and is rebuilt on each reload. It is
		/// passed to the edit dialog and to the enable conflict test. It stays null if the first
		/// fetch fails.
		/// </summary>
		private List<EventSourceConfig> _configs;

		#endregion

		#region Props

		/// <summary>
		/// Получает выбранную строку с параметрами источника событий или <see langword="null"/>, если таковой нет
		/// </summary>
		private DSEventSource.EventSourceRow CurrentRow
		{
			get
			{
				// A BindingSource over a DataTable yields DataRowView items, and Current is null
				// when the list is empty.
				DataRowView _row = eventSourceTableBindingSource.Current as DataRowView;
				return _row != null ? _row.Row as DSEventSource.EventSourceRow : null;
			}
		}

		#endregion

		#region Ctor

		public frmMain()
		{
			InitializeComponent();
		}

		#endregion

		/// <summary>
		/// Проверяет доступность кнопок в соответствии с текущим значением <see cref="CurrentRow"/>
		/// </summary>
		private void CheckControls()
		{
			btnEdit.Enabled = CurrentRow != null;
			btnDelete.Enabled = CurrentRow != null;

			// Enable and Disable are never visible together, and both are hidden when there is no
			// selection.
			btnEnable.Visible = (CurrentRow != null && CurrentRow.Enabled == false);
			btnDisable.Visible = (CurrentRow != null && CurrentRow.Enabled == true);
		}

		/// <summary>
		/// Обновляет список источников событий из БД
		/// </summary>
		private void GetEventSources()
		{
			try
			{
				// Saves the selected position so the same index can be reselected after the table
				// is refilled.
				int _index = eventSourceTableBindingSource.Position >= 0 ? eventSourceTableBindingSource.Position : -1;

				_dsEventSource.EventSource.Clear();
				//получаем конфигурации источников из БД
				_configs = AndromedaEventSourceConfigFetcher.GetConfigFromDB();
				//получаем конфигурации юпитера
				var _jupiterConfigs = JupiterEventSource.GetJupiterEventSourceConfig();
				// Appends to the list returned from the database, so _configs ends up holding both
				// kinds.
				_configs.AddRange(_jupiterConfigs);
				

				//заполняем таблицу, отображающую имеющиеся источники
				foreach (EventSourceConfig _config in _configs.OrderBy(c=>c.EventSourceId))
				{
					// Rows are added in ascending EventSourceId order, whatever order the sources
					// returned them in.
					DSEventSource.EventSourceRow _row = _dsEventSource.EventSource.NewEventSourceRow();
					_row.EventSourceId = _config.EventSourceId;
					_row.Enabled = _config.Enabled;
					_row.EventSourceTypeName = _config.EventSourceType.Name;
					_row.EventSourceTypeGuid = _config.EventSourceType.Id;
					_row.Title = _config.Name;
					_row.Description = _config.Description;
					// The ToString text is stored as Params. GetConfigFromCurrentRow later hands
					// it back to CreateFromDB to rebuild the config.
					_row.Params = _config.ToString();

					_dsEventSource.EventSource.AddEventSourceRow(_row);
				}

				// For example, index 3 is restored when 5 rows reload, but not when only 3 rows
				// remain, since the last index is then 2.
				if ((_index >= 0) && ((_dsEventSource.EventSource.Rows.Count - 1) >= _index))
				{
					eventSourceTableBindingSource.Position = _index;
				}

				//проверяем конфигурации на разные хосты и разные порты в пределах одного клиентского порта CML
				foreach (EventSourceConfig _config in _configs)
				{
					// A clash needs a different id, the same port, the same source type, and both
					// configs enabled.
					var configs = from e in _configs where e.EventSourceId != _config.EventSourceId && _config.Port == e.Port && e.EventSourceType == _config.EventSourceType && e.Enabled == true && _config.Enabled == true select e;
					List<EventSourceConfig> comparedConfigs;
					if (_config.Host == "0.0.0.0")
					{
						comparedConfigs = (from e in configs select e).ToList();
					}
					else
					{
						comparedConfigs = (from e in configs where (e.Host == _config.Host || e.Host == "0.0.0.0") select e).ToList();
					}

					if (comparedConfigs.Any())
					{
						StringBuilder sb = new StringBuilder();
						foreach (EventSourceConfig eventSourceConfig in comparedConfigs)
						{
							// Each entry ends in ", ". After Trim, the Substring below drops the
							// final comma.
							sb.AppendFormat("{0} ({1}:{2}), ", eventSourceConfig.Name, eventSourceConfig.Host, eventSourceConfig.Port);
						}
						MessageBox.Show(string.Format(@"Сетевые параметры источника событий {0} ({1}:{2}) конфликтуют с: {3}!
Измените параметры источника таким образом, чтобы не повторялись пары хост:порт", 
							_config.Name, _config.Host, _config.Port, sb.ToString().Trim().Substring(0, sb.ToString().Trim().Length - 1)), 
							"Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);

						// Only the first config found with clashes is reported on each reload.
						break;
					}
				}

				dgEventSources.AutoResizeColumns();
				CheckControls();
			}
			catch (Exception ex)
			{
				// A NullReferenceException while _configs is still null is logged as a failed
				// database fetch. Any other exception is logged with its method name and type.
				if ((ex is NullReferenceException) && (_configs == null))
				{
					logger.Error("Не удалось получить список конфигураций из БД: {0}", ex.Message);
				}
				else
				{
					logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
				}
			}
		}

		/// <summary>
		/// Получает с помощью <see cref="EventSourceConfig.CreateFromDB(int, string, string, bool, string, EventSourceType)"/> объект конфигурации
		/// для источника событий из текущей строки
		/// </summary>
		/// <returns>Конфигурация источника событий</returns>
		private EventSourceConfig GetConfigFromCurrentRow()
		{
			if (CurrentRow != null)
			{
				// The type is looked up by the Guid stored in the row, and must exist in
				// ExistsEventSourceTypes.
				var _type = EventSourceType.ExistsEventSourceTypes[CurrentRow.EventSourceTypeGuid];
				// A row with a null EventSourceId is passed as -1.
				EventSourceConfig _config = EventSourceConfig.CreateFromDB(CurrentRow.IsEventSourceIdNull() ? -1 : CurrentRow.EventSourceId,
					CurrentRow.Title, CurrentRow.Description, CurrentRow.Enabled, CurrentRow.Params, _type);
				return _config;
			}

			return null;
		}

		/// <summary>
		/// Отображает окно <see cref="frmEditConfig"/>
		/// </summary>
		/// <param name="editMode">Режим редактирования: в зависимости от этого параметра будут отображены
		/// данные в режиме редактирования или будет проведено добавление</param>
		/// <param name="eventSourceType">для <paramref name="editMode"/> равного false указывает тип источника событий для добавления</param>
		private void ShowEditForm(bool editMode, EventSourceType eventSourceType)
		{
			try
			{
				// The using block disposes the dialog on every path, including exceptions.
				using (frmEditConfig _edit = new frmEditConfig())
				{
					// The dialog receives the full combined list, presumably so it can compare the
					// edited config against the others.
					_edit.ExistsSourceConfigs = this._configs;
					if (editMode)
					{
						// With no selected row this yields null, and the dialog opens with a null
						// Config.
						EventSourceConfig _config = this.GetConfigFromCurrentRow();
						_edit.Config = _config;
					}
					else
					{
						_edit.Config = new EventSourceConfig(eventSourceType);
					}

					if (_edit.ShowDialog() == DialogResult.OK)
					{
						// The service is restarted only when the dialog reports it. The grid
						// reloads on every OK.
						if (_edit.ServicesWillRestarted)
						{
							_serviceDispatcher.RestartService(_edit.Config.EventSourceType);
						}

						this.GetEventSources();
					}
				}
			}
			catch (Exception ex)
			{
				// The details box is hidden on failure, and the finally block still refreshes the
				// button states.
				gbDetails.Hide();
				logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
			}
			finally
			{
				CheckControls();
			}
		}

		#region Event Handlers

		private void frmMain_Load(object sender, EventArgs e)
		{
			logger.Info("-----");
			logger.Info("Запущен конфигуратор источников событий");
			
			_serviceDispatcher = new ServiceDispatcher(logger);
			// Connects before anything else, since later handlers restart services through this
			// dispatcher.
			_serviceDispatcher.ConnectToServices();

			gbDetails.Hide();
			// Replaces the designer's data set so the grid shows the rows that GetEventSources
			// fills.
			eventSourceTableBindingSource.DataSource = _dsEventSource;

			GetEventSources();
		}

		private void eventSourceTableBindingSource_CurrentChanged(object sender, EventArgs e)
		{
			try
			{
				if (eventSourceTableBindingSource.Current != null)
				{
					// A fresh config is built from the row and disposed once the labels are
					// filled.
					using (EventSourceConfig _config = GetConfigFromCurrentRow())
					{
						lblCommChannelNumValue.Text = _config.ChannelNum.ToString();
						// This label sits beside the channel-type caption and shows ChannelType.
						lblChannelNumberValue.Text = _config.ChannelType.ToString();
						lblDescriptionValue.Text = _config.Description;
						lblInternalNumberValue.Text = _config.InternalNumber.ToString();
						lblNetworkInterfaceValue.Text = string.Format("{0}:{1}", _config.Host, _config.Port);
						
						// The object number shift appears only for CML sources. Jupiter sources
						// hide it, and other types leave its visibility unchanged.
						if (_config.EventSourceType == EventSourceType.CmlEventSourceType)
						{
							lblObjNumShiftTitle.Visible = true;
							lblObjNumShiftValue.Visible = true;
							lblObjNumShiftValue.Text = _config.ObjectNumberShift.ToString();
						}
						else if (_config.EventSourceType == EventSourceType.JupiterEventSourceType)
						{
							lblObjNumShiftTitle.Visible = false;
							lblObjNumShiftValue.Visible = false;
						}

						// The description row is hidden when the description is null or empty.
						if (String.IsNullOrEmpty(_config.Description))
						{
							lblDescriptionTitle.Visible = false;
							lblDescriptionValue.Visible = false;
						}
						else
						{
							lblDescriptionTitle.Visible = true;
							lblDescriptionValue.Visible = true;
						}
					}

					gbDetails.Show();
				}
				else
				{
					gbDetails.Hide();
				}
			}
			catch (Exception ex)
			{
				gbDetails.Hide();
				logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
			}
			finally
			{
				CheckControls();
			}
		}

		private void btnDelete_Click(object sender, EventArgs e)
		{
			try
			{
				if (CurrentRow != null)
				{
					string _msg = string.Format("Удалить источник \"{0}\"?", CurrentRow["title"]);
					DialogResult _result = MessageBox.Show(_msg, "Удаление", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (_result == DialogResult.Yes)
					{
						using (EventSourceConfig _config = GetConfigFromCurrentRow())
						{
							// The same DBWorker call is used with 3 here and with 2 in the enable
							// and disable handlers.
							DBWorker.ModifyEventSourceConfig(_config, 3, _config.EventSourceType);

							logger.Info("Удален источник событий: {0}", _config.ToString());

							// Deleting a disabled source does not restart any service.
							if (_config.Enabled)
							{
								this._serviceDispatcher.RestartService(_config.EventSourceType);
							}
						}
						GetEventSources();
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
			}
			finally
			{
				CheckControls();
			}
		}

		private void OnBtnAddCmlEventSourceClick(object sender, EventArgs e)
		{
			this.ShowEditForm(false, EventSourceType.CmlEventSourceType);
		}

		private void OnBtnAddJupiterEventSourceClick(object sender, EventArgs e)
		{
			this.ShowEditForm(false, EventSourceType.JupiterEventSourceType);
		}

		private void btnEdit_Click(object sender, EventArgs e)
		{
			this.ShowEditForm(true, null);
		}

		private void btnEnable_Click(object sender, EventArgs e)
		{
			try
			{
				if (CurrentRow != null)
				{
					string _msg = string.Format("Включить источник \"{0}\"?", CurrentRow["title"]);
					DialogResult _result = MessageBox.Show(_msg, "Источники событий", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (_result == DialogResult.Yes)
					{
						using (EventSourceConfig _config = GetConfigFromCurrentRow())
						{
							string msg;
							// True lets the enable go ahead. False leaves the clash text in msg
							// for the error box below.
							if (EventSourceConfig.TestConflictedConfigurations(_config, _configs, out msg))
							{
								// Enable in memory, persist, restart the service type, then
								// reload, so the grid shows the stored state.
								_config.Enable();
								DBWorker.ModifyEventSourceConfig(_config, 2, _config.EventSourceType);

								logger.Info("Включен источник событий: {0}", _config.ToString());

								this._serviceDispatcher.RestartService(_config.EventSourceType);

								GetEventSources();
							}
							else
							{
								msg = string.Format(@"Невозможно включить источник!
{0}
Измените параметры источника таким образом, чтобы не повторялись пары хост:порт", msg);
								MessageBox.Show(msg, "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
			}
			finally
			{
				CheckControls();
			}
		}

		private void btnDisable_Click(object sender, EventArgs e)
		{
			try
			{
				if (CurrentRow != null)
				{
					string _msg = string.Format("Выключить источник \"{0}\"?", CurrentRow["title"]);
					DialogResult _result = MessageBox.Show(_msg, "Источники событий", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (_result == DialogResult.Yes)
					{
						using (EventSourceConfig _config = GetConfigFromCurrentRow())
						{
							// No conflict test is made before disabling. Persist, restart and
							// reload follow in the same order as enabling.
							_config.Disable();
							DBWorker.ModifyEventSourceConfig(_config, 2, _config.EventSourceType);

							logger.Info("Выключен источник событий: {0}", _config.ToString());

							this._serviceDispatcher.RestartService(_config.EventSourceType);

							GetEventSources();
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
			}
			finally
			{
				CheckControls();
			}
		}

		#endregion

		private void dgEventSources_DoubleClick(object sender, EventArgs e)
		{
			// Double-click behaves like the Edit button, including when no row is selected.
			this.ShowEditForm(true, null);
		}
	}
}
