/*
 * Dialog that edits one EventSourceConfig in place. Load copies the config into the controls. OK
 * builds a new config from the text, checks it against ExistsSourceConfigs for a repeated
 * host:port pair, copies the fields back onto Config and saves it through DBWorker. Config must be
 * set before the form loads. Any failed step shows a message and keeps the dialog open; after a
 * failed save, Config already holds the edited values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AndromedaConfigDotNet;
using AndromedaEventSourceConfig;
using NLog;

namespace CMLWindowsServiceConfig
{
	/// <summary>
	/// Окно добавления и редактирования источника событий
	/// </summary>
	public partial class frmEditConfig : Form
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public frmEditConfig()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Конфигурация источника событий: показываемая, а после OK - изменённая
		/// </summary>
		public EventSourceConfig Config { get; set; }

		/// <summary>
		/// Конфигурации существующих источников для проверки конфликтов хост:порт
		/// </summary>
		public List<EventSourceConfig> ExistsSourceConfigs { get; set; }

		/// <summary>
		/// Признак того, что для применения изменений нужно перезапустить службу
		/// </summary>
		public bool ServicesWillRestarted { get; private set; }

		private bool IsCml
		{
			get { return Config.EventSourceType == EventSourceType.CmlEventSourceType; }
		}

		private void frmEditConfig_Load(object sender, EventArgs e)
		{
			// A negative id marks a source that is not yet stored; the save and the log use the
			// same test.
			Text = string.Format("{0}: {1}", Config.EventSourceId < 0 ? "Новый источник" : "Источник событий", Config.EventSourceType.Name);
			txtName.Text = Config.Name;
			txtDescription.Text = Config.Description;
			txtHost.Text = Config.Host;
			txtPort.Text = Config.Port.ToString();
			txtInternalNumber.Text = Config.InternalNumber.ToString();
			txtChannelNum.Text = Config.ChannelNum.ToString();
			cbChannelType.Items.AddRange(ChannelType.PossibleTypes.Values.ToArray());
			// The item is looked up among the added ChannelType values; if none matches, nothing
			// is selected.
			cbChannelType.SelectedItem = Config.ChannelType;
			txtObjNumShift.Text = Config.ObjectNumberShift.ToString();
			txtPingInterval.Text = Config.PingInterval.ToString();
			txtCryptoMethod.Text = Config.CryptoMethod.ToString();
			chkEnabled.Checked = Config.Enabled;

			// Сдвиг номеров, тест-контроль и криптометод есть только у источников CML
			lblObjNumShift.Visible = txtObjNumShift.Visible = IsCml;
			lblPingInterval.Visible = txtPingInterval.Visible = IsCml;
			// Hidden boxes keep the values loaded above, so the parsing in btnOk_Click still
			// succeeds for sources that are not CML.
			lblCryptoMethod.Visible = txtCryptoMethod.Visible = IsCml;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			EventSourceConfig edited;
			try
			{
				// The constructor holds the range checks of the config's values.
				edited = new EventSourceConfig(Config.EventSourceId, txtHost.Text.Trim(), int.Parse(txtPort.Text),
					uint.Parse(txtInternalNumber.Text), uint.Parse(txtChannelNum.Text), uint.Parse(txtObjNumShift.Text),
					chkEnabled.Checked, txtName.Text.Trim(), txtDescription.Text.Trim(), uint.Parse(txtCryptoMethod.Text),
					uint.Parse(txtPingInterval.Text));
				// The constructor takes neither type, so the source type comes from the original
				// config and the channel type from the combo box.
				edited.EventSourceType = Config.EventSourceType;
				edited.ChannelType = (ChannelType)cbChannelType.SelectedItem;
			}
			catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is FormatException || ex is OverflowException)
			{
				MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			string msg;
			if (!EventSourceConfig.TestConflictedConfigurations(edited, ExistsSourceConfigs, out msg))
			{
				MessageBox.Show(string.Format(@"{0}
Измените параметры источника таким образом, чтобы не повторялись пары хост:порт", msg),
					"Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// The setters mark the changes that need the service restarted.
			Config.Name = edited.Name;
			Config.Description = edited.Description;
			Config.Host = edited.Host;
			Config.Port = edited.Port;
			Config.InternalNumber = edited.InternalNumber;
			Config.ChannelNum = edited.ChannelNum;
			Config.ChannelType = edited.ChannelType;
			Config.ObjectNumberShift = edited.ObjectNumberShift;
			Config.PingInterval = edited.PingInterval;
			Config.CryptoMethod = edited.CryptoMethod;
			// Only these fields are copied; EventSourceId and EventSourceType stay as they were.
			Config.Enabled = edited.Enabled;

			try
			{
				// The second argument is 1 for a negative id and 2 otherwise.
				DBWorker.ModifyEventSourceConfig(Config, Config.EventSourceId < 0 ? 1 : 2, Config.EventSourceType);
				logger.Info("{0} источник событий: {1}", Config.EventSourceId < 0 ? "Добавлен" : "Изменён", Config);
			}
			catch (Exception ex)
			{
				logger.Error("{0} {1}: {2}", ex.TargetSite.Name, ex.GetType().ToString(), ex.Message);
				MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Read after the setters have run, so it reflects this edit.
			ServicesWillRestarted = Config.ServiceWillRestarted;
			// btnOk has no DialogResult of its own, so the dialog closes only when this line runs,
			// after every check and the save have passed.
			DialogResult = DialogResult.OK;
		}
	}
}
