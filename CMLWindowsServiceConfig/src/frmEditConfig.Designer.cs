namespace CMLWindowsServiceConfig
{
    partial class frmEditConfig
    {
        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpFields = new System.Windows.Forms.TableLayoutPanel();
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.txtDescription = new System.Windows.Forms.TextBox();
            this.lblHost = new System.Windows.Forms.Label();
            this.txtHost = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.lblInternalNumber = new System.Windows.Forms.Label();
            this.txtInternalNumber = new System.Windows.Forms.TextBox();
            this.lblChannelNum = new System.Windows.Forms.Label();
            this.txtChannelNum = new System.Windows.Forms.TextBox();
            this.lblChannelType = new System.Windows.Forms.Label();
            this.cbChannelType = new System.Windows.Forms.ComboBox();
            this.lblObjNumShift = new System.Windows.Forms.Label();
            this.txtObjNumShift = new System.Windows.Forms.TextBox();
            this.lblPingInterval = new System.Windows.Forms.Label();
            this.txtPingInterval = new System.Windows.Forms.TextBox();
            this.lblCryptoMethod = new System.Windows.Forms.Label();
            this.txtCryptoMethod = new System.Windows.Forms.TextBox();
            this.chkEnabled = new System.Windows.Forms.CheckBox();
            this.flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.tlpFields.SuspendLayout();
            this.flpButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpFields
            // 
            this.tlpFields.ColumnCount = 2;
            this.tlpFields.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpFields.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpFields.Controls.Add(this.lblName, 0, 0);
            this.tlpFields.Controls.Add(this.txtName, 1, 0);
            this.tlpFields.Controls.Add(this.lblDescription, 0, 1);
            this.tlpFields.Controls.Add(this.txtDescription, 1, 1);
            this.tlpFields.Controls.Add(this.lblHost, 0, 2);
            this.tlpFields.Controls.Add(this.txtHost, 1, 2);
            this.tlpFields.Controls.Add(this.lblPort, 0, 3);
            this.tlpFields.Controls.Add(this.txtPort, 1, 3);
            this.tlpFields.Controls.Add(this.lblInternalNumber, 0, 4);
            this.tlpFields.Controls.Add(this.txtInternalNumber, 1, 4);
            this.tlpFields.Controls.Add(this.lblChannelNum, 0, 5);
            this.tlpFields.Controls.Add(this.txtChannelNum, 1, 5);
            this.tlpFields.Controls.Add(this.lblChannelType, 0, 6);
            this.tlpFields.Controls.Add(this.cbChannelType, 1, 6);
            this.tlpFields.Controls.Add(this.lblObjNumShift, 0, 7);
            this.tlpFields.Controls.Add(this.txtObjNumShift, 1, 7);
            this.tlpFields.Controls.Add(this.lblPingInterval, 0, 8);
            this.tlpFields.Controls.Add(this.txtPingInterval, 1, 8);
            this.tlpFields.Controls.Add(this.lblCryptoMethod, 0, 9);
            this.tlpFields.Controls.Add(this.txtCryptoMethod, 1, 9);
            this.tlpFields.Controls.Add(this.chkEnabled, 1, 10);
            this.tlpFields.Controls.Add(this.flpButtons, 0, 11);
            this.tlpFields.SetColumnSpan(this.flpButtons, 2);
            this.tlpFields.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpFields.Name = "tlpFields";
            this.tlpFields.Padding = new System.Windows.Forms.Padding(5);
            this.tlpFields.RowCount = 12;
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFields.TabIndex = 0;
            // 
            // lblName
            // 
            this.lblName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblName.AutoSize = true;
            this.lblName.Name = "lblName";
            this.lblName.Text = "Название";
            // 
            // txtName
            // 
            this.txtName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtName.Name = "txtName";
            this.txtName.TabIndex = 0;
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDescription.AutoSize = true;
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Text = "Описание";
            // 
            // txtDescription
            // 
            this.txtDescription.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtDescription.Name = "txtDescription";
            this.txtDescription.TabIndex = 1;
            // 
            // lblHost
            // 
            this.lblHost.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblHost.AutoSize = true;
            this.lblHost.Name = "lblHost";
            this.lblHost.Text = "Сетевой интерфейс";
            // 
            // txtHost
            // 
            this.txtHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtHost.Name = "txtHost";
            this.txtHost.TabIndex = 2;
            // 
            // lblPort
            // 
            this.lblPort.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPort.AutoSize = true;
            this.lblPort.Name = "lblPort";
            this.lblPort.Text = "Порт";
            // 
            // txtPort
            // 
            this.txtPort.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPort.Name = "txtPort";
            this.txtPort.TabIndex = 3;
            // 
            // lblInternalNumber
            // 
            this.lblInternalNumber.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblInternalNumber.AutoSize = true;
            this.lblInternalNumber.Name = "lblInternalNumber";
            this.lblInternalNumber.Text = "Внутренний номер";
            // 
            // txtInternalNumber
            // 
            this.txtInternalNumber.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtInternalNumber.Name = "txtInternalNumber";
            this.txtInternalNumber.TabIndex = 4;
            // 
            // lblChannelNum
            // 
            this.lblChannelNum.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblChannelNum.AutoSize = true;
            this.lblChannelNum.Name = "lblChannelNum";
            this.lblChannelNum.Text = "Номер канала связи";
            // 
            // txtChannelNum
            // 
            this.txtChannelNum.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtChannelNum.Name = "txtChannelNum";
            this.txtChannelNum.TabIndex = 5;
            // 
            // lblChannelType
            // 
            this.lblChannelType.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblChannelType.AutoSize = true;
            this.lblChannelType.Name = "lblChannelType";
            this.lblChannelType.Text = "Тип канала связи";
            // 
            // cbChannelType
            // 
            this.cbChannelType.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cbChannelType.Name = "cbChannelType";
            this.cbChannelType.TabIndex = 6;
            this.cbChannelType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // lblObjNumShift
            // 
            this.lblObjNumShift.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblObjNumShift.AutoSize = true;
            this.lblObjNumShift.Name = "lblObjNumShift";
            this.lblObjNumShift.Text = "Сдвиг номеров объектов";
            // 
            // txtObjNumShift
            // 
            this.txtObjNumShift.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtObjNumShift.Name = "txtObjNumShift";
            this.txtObjNumShift.TabIndex = 7;
            // 
            // lblPingInterval
            // 
            this.lblPingInterval.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPingInterval.AutoSize = true;
            this.lblPingInterval.Name = "lblPingInterval";
            this.lblPingInterval.Text = "Интервал тест-контроля, сек.";
            // 
            // txtPingInterval
            // 
            this.txtPingInterval.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtPingInterval.Name = "txtPingInterval";
            this.txtPingInterval.TabIndex = 8;
            // 
            // lblCryptoMethod
            // 
            this.lblCryptoMethod.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCryptoMethod.AutoSize = true;
            this.lblCryptoMethod.Name = "lblCryptoMethod";
            this.lblCryptoMethod.Text = "Криптометод";
            // 
            // txtCryptoMethod
            // 
            this.txtCryptoMethod.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtCryptoMethod.Name = "txtCryptoMethod";
            this.txtCryptoMethod.TabIndex = 9;
            // 
            // chkEnabled
            // 
            this.chkEnabled.AutoSize = true;
            this.chkEnabled.Name = "chkEnabled";
            this.chkEnabled.TabIndex = 10;
            this.chkEnabled.Text = "Включен";
            // 
            // flpButtons
            // 
            this.flpButtons.AutoSize = true;
            this.flpButtons.Controls.Add(this.btnCancel);
            this.flpButtons.Controls.Add(this.btnOk);
            this.flpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpButtons.Name = "flpButtons";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 26);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Отмена";
            // 
            // btnOk
            // 
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(90, 26);
            this.btnOk.TabIndex = 11;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // frmEditConfig
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(460, 380);
            this.Controls.Add(this.tlpFields);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmEditConfig";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Источник событий";
            this.Load += new System.EventHandler(this.frmEditConfig_Load);
            this.tlpFields.ResumeLayout(false);
            this.tlpFields.PerformLayout();
            this.flpButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tlpFields;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.TextBox txtDescription;
        private System.Windows.Forms.Label lblHost;
        private System.Windows.Forms.TextBox txtHost;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Label lblInternalNumber;
        private System.Windows.Forms.TextBox txtInternalNumber;
        private System.Windows.Forms.Label lblChannelNum;
        private System.Windows.Forms.TextBox txtChannelNum;
        private System.Windows.Forms.Label lblChannelType;
        private System.Windows.Forms.ComboBox cbChannelType;
        private System.Windows.Forms.Label lblObjNumShift;
        private System.Windows.Forms.TextBox txtObjNumShift;
        private System.Windows.Forms.Label lblPingInterval;
        private System.Windows.Forms.TextBox txtPingInterval;
        private System.Windows.Forms.Label lblCryptoMethod;
        private System.Windows.Forms.TextBox txtCryptoMethod;
        private System.Windows.Forms.CheckBox chkEnabled;
        private System.Windows.Forms.FlowLayoutPanel flpButtons;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
    }
}
