using System.Windows.Forms;

namespace CMLWindowsServiceConfig
{
    partial class frmMain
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.gbDetails = new System.Windows.Forms.GroupBox();
            this.tlpDetailsHost = new System.Windows.Forms.TableLayoutPanel();
            this.lblDescriptionValue = new System.Windows.Forms.Label();
            this.lblDescriptionTitle = new System.Windows.Forms.Label();
            this.lblNetworkInterfaceValue = new System.Windows.Forms.Label();
            this.lblNetworkInterfaceTitle = new System.Windows.Forms.Label();
            this.lblInternalNumberValue = new System.Windows.Forms.Label();
            this.lblInternalNumberTitle = new System.Windows.Forms.Label();
            this.lblCommChannelNumValue = new System.Windows.Forms.Label();
            this.lblCommChannelNumTitle = new System.Windows.Forms.Label();
            this.lblObjNumShiftValue = new System.Windows.Forms.Label();
            this.lblObjNumShiftTitle = new System.Windows.Forms.Label();
            this._lblChannelTypeCaption = new System.Windows.Forms.Label();
            this.lblChannelNumberValue = new System.Windows.Forms.Label();
            this.dgEventSources = new System.Windows.Forms.DataGridView();
            this.titleDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnEnabled = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.eventSourceTypeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.paramsDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.eventSourceTableBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.dSEventSource = new DSEventSource();
            this.tsEventSources = new System.Windows.Forms.ToolStrip();
            this.btnAdd = new System.Windows.Forms.ToolStripDropDownButton();
            this._btnAddCmlEventSource = new System.Windows.Forms.ToolStripMenuItem();
            this._btnAddJupiterEventSource = new System.Windows.Forms.ToolStripMenuItem();
            this.btnEdit = new System.Windows.Forms.ToolStripButton();
            this.btnDelete = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEnable = new System.Windows.Forms.ToolStripButton();
            this.btnDisable = new System.Windows.Forms.ToolStripButton();
            this.lblSourcesTitle = new System.Windows.Forms.Label();
            this.tlpHost = new System.Windows.Forms.TableLayoutPanel();
            this.gbDetails.SuspendLayout();
            this.tlpDetailsHost.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgEventSources)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventSourceTableBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dSEventSource)).BeginInit();
            this.tsEventSources.SuspendLayout();
            this.tlpHost.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbDetails
            // 
            this.gbDetails.AutoSize = true;
            this.gbDetails.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.gbDetails.Controls.Add(this.tlpDetailsHost);
            this.gbDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbDetails.Location = new System.Drawing.Point(3, 349);
            this.gbDetails.Name = "gbDetails";
            this.gbDetails.Size = new System.Drawing.Size(744, 234);
            this.gbDetails.TabIndex = 5;
            this.gbDetails.TabStop = false;
            this.gbDetails.Text = "Настройки источника событий";
            // 
            // tlpDetailsHost
            // 
            this.tlpDetailsHost.AutoSize = true;
            this.tlpDetailsHost.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpDetailsHost.ColumnCount = 2;
            this.tlpDetailsHost.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpDetailsHost.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpDetailsHost.Controls.Add(this.lblDescriptionValue, 1, 0);
            this.tlpDetailsHost.Controls.Add(this.lblDescriptionTitle, 0, 0);
            this.tlpDetailsHost.Controls.Add(this.lblNetworkInterfaceValue, 1, 1);
            this.tlpDetailsHost.Controls.Add(this.lblNetworkInterfaceTitle, 0, 1);
            this.tlpDetailsHost.Controls.Add(this.lblInternalNumberValue, 1, 2);
            this.tlpDetailsHost.Controls.Add(this.lblInternalNumberTitle, 0, 2);
            this.tlpDetailsHost.Controls.Add(this.lblCommChannelNumValue, 1, 3);
            this.tlpDetailsHost.Controls.Add(this.lblCommChannelNumTitle, 0, 3);
            this.tlpDetailsHost.Controls.Add(this.lblObjNumShiftValue, 1, 5);
            this.tlpDetailsHost.Controls.Add(this.lblObjNumShiftTitle, 0, 5);
            this.tlpDetailsHost.Controls.Add(this._lblChannelTypeCaption, 0, 4);
            this.tlpDetailsHost.Controls.Add(this.lblChannelNumberValue, 1, 4);
            this.tlpDetailsHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpDetailsHost.Location = new System.Drawing.Point(3, 18);
            this.tlpDetailsHost.Name = "tlpDetailsHost";
            this.tlpDetailsHost.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.tlpDetailsHost.RowCount = 6;
            this.tlpDetailsHost.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpDetailsHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpDetailsHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpDetailsHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpDetailsHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpDetailsHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpDetailsHost.Size = new System.Drawing.Size(738, 213);
            this.tlpDetailsHost.TabIndex = 0;
            // 
            // lblDescriptionValue
            // 
            this.lblDescriptionValue.AutoSize = true;
            this.lblDescriptionValue.Location = new System.Drawing.Point(174, 8);
            this.lblDescriptionValue.Margin = new System.Windows.Forms.Padding(3);
            this.lblDescriptionValue.Name = "lblDescriptionValue";
            this.lblDescriptionValue.Size = new System.Drawing.Size(136, 14);
            this.lblDescriptionValue.TabIndex = 1;
            this.lblDescriptionValue.Text = "<элемент не выбран>";
            // 
            // lblDescriptionTitle
            // 
            this.lblDescriptionTitle.AutoSize = true;
            this.lblDescriptionTitle.Location = new System.Drawing.Point(3, 8);
            this.lblDescriptionTitle.Margin = new System.Windows.Forms.Padding(3);
            this.lblDescriptionTitle.Name = "lblDescriptionTitle";
            this.lblDescriptionTitle.Size = new System.Drawing.Size(63, 14);
            this.lblDescriptionTitle.TabIndex = 0;
            this.lblDescriptionTitle.Text = "Описание";
            // 
            // lblNetworkInterfaceValue
            // 
            this.lblNetworkInterfaceValue.AutoSize = true;
            this.lblNetworkInterfaceValue.Location = new System.Drawing.Point(174, 28);
            this.lblNetworkInterfaceValue.Margin = new System.Windows.Forms.Padding(3);
            this.lblNetworkInterfaceValue.Name = "lblNetworkInterfaceValue";
            this.lblNetworkInterfaceValue.Size = new System.Drawing.Size(136, 14);
            this.lblNetworkInterfaceValue.TabIndex = 3;
            this.lblNetworkInterfaceValue.Text = "<элемент не выбран>";
            // 
            // lblNetworkInterfaceTitle
            // 
            this.lblNetworkInterfaceTitle.AutoSize = true;
            this.lblNetworkInterfaceTitle.Location = new System.Drawing.Point(3, 28);
            this.lblNetworkInterfaceTitle.Margin = new System.Windows.Forms.Padding(3);
            this.lblNetworkInterfaceTitle.Name = "lblNetworkInterfaceTitle";
            this.lblNetworkInterfaceTitle.Size = new System.Drawing.Size(122, 14);
            this.lblNetworkInterfaceTitle.TabIndex = 2;
            this.lblNetworkInterfaceTitle.Text = "Сетевой интерфейс";
            // 
            // lblInternalNumberValue
            // 
            this.lblInternalNumberValue.AutoSize = true;
            this.lblInternalNumberValue.Location = new System.Drawing.Point(174, 48);
            this.lblInternalNumberValue.Margin = new System.Windows.Forms.Padding(3);
            this.lblInternalNumberValue.Name = "lblInternalNumberValue";
            this.lblInternalNumberValue.Size = new System.Drawing.Size(136, 14);
            this.lblInternalNumberValue.TabIndex = 5;
            this.lblInternalNumberValue.Text = "<элемент не выбран>";
            // 
            // lblInternalNumberTitle
            // 
            this.lblInternalNumberTitle.AutoSize = true;
            this.lblInternalNumberTitle.Location = new System.Drawing.Point(3, 48);
            this.lblInternalNumberTitle.Margin = new System.Windows.Forms.Padding(3);
            this.lblInternalNumberTitle.Name = "lblInternalNumberTitle";
            this.lblInternalNumberTitle.Size = new System.Drawing.Size(165, 14);
            this.lblInternalNumberTitle.TabIndex = 4;
            this.lblInternalNumberTitle.Text = "Внутренний номер объекта";
            // 
            // lblCommChannelNumValue
            // 
            this.lblCommChannelNumValue.AutoSize = true;
            this.lblCommChannelNumValue.Location = new System.Drawing.Point(174, 68);
            this.lblCommChannelNumValue.Margin = new System.Windows.Forms.Padding(3);
            this.lblCommChannelNumValue.Name = "lblCommChannelNumValue";
            this.lblCommChannelNumValue.Size = new System.Drawing.Size(136, 14);
            this.lblCommChannelNumValue.TabIndex = 7;
            this.lblCommChannelNumValue.Text = "<элемент не выбран>";
            // 
            // lblCommChannelNumTitle
            // 
            this.lblCommChannelNumTitle.AutoSize = true;
            this.lblCommChannelNumTitle.Location = new System.Drawing.Point(3, 68);
            this.lblCommChannelNumTitle.Margin = new System.Windows.Forms.Padding(3);
            this.lblCommChannelNumTitle.Name = "lblCommChannelNumTitle";
            this.lblCommChannelNumTitle.Size = new System.Drawing.Size(121, 14);
            this.lblCommChannelNumTitle.TabIndex = 6;
            this.lblCommChannelNumTitle.Text = "Номер канала связи";
            // 
            // lblObjNumShiftValue
            // 
            this.lblObjNumShiftValue.AutoSize = true;
            this.lblObjNumShiftValue.Location = new System.Drawing.Point(174, 108);
            this.lblObjNumShiftValue.Margin = new System.Windows.Forms.Padding(3);
            this.lblObjNumShiftValue.Name = "lblObjNumShiftValue";
            this.lblObjNumShiftValue.Size = new System.Drawing.Size(136, 14);
            this.lblObjNumShiftValue.TabIndex = 9;
            this.lblObjNumShiftValue.Text = "<элемент не выбран>";
            // 
            // lblObjNumShiftTitle
            // 
            this.lblObjNumShiftTitle.AutoSize = true;
            this.lblObjNumShiftTitle.Location = new System.Drawing.Point(3, 108);
            this.lblObjNumShiftTitle.Margin = new System.Windows.Forms.Padding(3);
            this.lblObjNumShiftTitle.Name = "lblObjNumShiftTitle";
            this.lblObjNumShiftTitle.Size = new System.Drawing.Size(149, 14);
            this.lblObjNumShiftTitle.TabIndex = 8;
            this.lblObjNumShiftTitle.Text = "Сдвиг номеров объектов";
            // 
            // _lblChannelTypeCaption
            // 
            this._lblChannelTypeCaption.AutoSize = true;
            this._lblChannelTypeCaption.Location = new System.Drawing.Point(3, 85);
            this._lblChannelTypeCaption.Name = "_lblChannelTypeCaption";
            this._lblChannelTypeCaption.Size = new System.Drawing.Size(106, 14);
            this._lblChannelTypeCaption.TabIndex = 10;
            this._lblChannelTypeCaption.Text = "Тип канала связи";
            // 
            // lblChannelNumberValue
            // 
            this.lblChannelNumberValue.AutoSize = true;
            this.lblChannelNumberValue.Location = new System.Drawing.Point(174, 85);
            this.lblChannelNumberValue.Name = "lblChannelNumberValue";
            this.lblChannelNumberValue.Size = new System.Drawing.Size(136, 14);
            this.lblChannelNumberValue.TabIndex = 11;
            this.lblChannelNumberValue.Text = "<элемент не выбран>";
            // 
            // dgEventSources
            // 
            this.dgEventSources.AllowUserToAddRows = false;
            this.dgEventSources.AllowUserToDeleteRows = false;
            this.dgEventSources.AllowUserToResizeColumns = false;
            this.dgEventSources.AllowUserToResizeRows = false;
            this.dgEventSources.AutoGenerateColumns = false;
            this.dgEventSources.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.dgEventSources.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgEventSources.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.titleDataGridViewTextBoxColumn,
            this.ColumnEnabled,
            this.eventSourceTypeColumn,
            this.paramsDataGridViewTextBoxColumn,
            this.ColumnId});
            this.dgEventSources.DataSource = this.eventSourceTableBindingSource;
            this.dgEventSources.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgEventSources.Location = new System.Drawing.Point(3, 69);
            this.dgEventSources.MultiSelect = false;
            this.dgEventSources.Name = "dgEventSources";
            this.dgEventSources.ReadOnly = true;
            this.dgEventSources.RowHeadersVisible = false;
            this.dgEventSources.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgEventSources.Size = new System.Drawing.Size(744, 274);
            this.dgEventSources.TabIndex = 4;
            this.dgEventSources.DoubleClick += new System.EventHandler(this.dgEventSources_DoubleClick);
            // 
            // titleDataGridViewTextBoxColumn
            // 
            this.titleDataGridViewTextBoxColumn.DataPropertyName = "Title";
            this.titleDataGridViewTextBoxColumn.HeaderText = "Название";
            this.titleDataGridViewTextBoxColumn.Name = "titleDataGridViewTextBoxColumn";
            this.titleDataGridViewTextBoxColumn.ReadOnly = true;
            this.titleDataGridViewTextBoxColumn.Width = 84;
            // 
            // ColumnEnabled
            // 
            this.ColumnEnabled.DataPropertyName = "Enabled";
            this.ColumnEnabled.HeaderText = "Включен";
            this.ColumnEnabled.Name = "ColumnEnabled";
            this.ColumnEnabled.ReadOnly = true;
            this.ColumnEnabled.Width = 63;
            // 
            // eventSourceTypeColumn
            // 
            this.eventSourceTypeColumn.DataPropertyName = "EventSourceTypeName";
            this.eventSourceTypeColumn.HeaderText = "Тип";
            this.eventSourceTypeColumn.Name = "eventSourceTypeColumn";
            this.eventSourceTypeColumn.ReadOnly = true;
            this.eventSourceTypeColumn.Width = 54;
            // 
            // paramsDataGridViewTextBoxColumn
            // 
            this.paramsDataGridViewTextBoxColumn.DataPropertyName = "Params";
            this.paramsDataGridViewTextBoxColumn.HeaderText = "Параметры";
            this.paramsDataGridViewTextBoxColumn.Name = "paramsDataGridViewTextBoxColumn";
            this.paramsDataGridViewTextBoxColumn.ReadOnly = true;
            this.paramsDataGridViewTextBoxColumn.Visible = false;
            this.paramsDataGridViewTextBoxColumn.Width = 91;
            // 
            // ColumnId
            // 
            this.ColumnId.DataPropertyName = "EventSourceId";
            this.ColumnId.HeaderText = "ID";
            this.ColumnId.Name = "ColumnId";
            this.ColumnId.ReadOnly = true;
            this.ColumnId.Visible = false;
            this.ColumnId.Width = 43;
            // 
            // eventSourceTableBindingSource
            // 
            this.eventSourceTableBindingSource.DataMember = "EventSource";
            this.eventSourceTableBindingSource.DataSource = this.dSEventSource;
            this.eventSourceTableBindingSource.Filter = "";
            this.eventSourceTableBindingSource.CurrentChanged += new System.EventHandler(this.eventSourceTableBindingSource_CurrentChanged);
            // 
            // dSEventSource
            // 
            this.dSEventSource.DataSetName = "DSEventSource";
            this.dSEventSource.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // tsEventSources
            // 
            this.tsEventSources.BackColor = System.Drawing.SystemColors.Control;
            this.tsEventSources.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tsEventSources.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsEventSources.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnAdd,
            this.btnEdit,
            this.btnDelete,
            this.toolStripSeparator2,
            this.btnEnable,
            this.btnDisable});
            this.tsEventSources.Location = new System.Drawing.Point(3, 27);
            this.tsEventSources.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.tsEventSources.Name = "tsEventSources";
            this.tsEventSources.Size = new System.Drawing.Size(744, 39);
            this.tsEventSources.TabIndex = 3;
            this.tsEventSources.Text = "toolStrip1";
            // 
            // btnAdd
            // 
            this.btnAdd.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._btnAddCmlEventSource,
            this._btnAddJupiterEventSource});
            this.btnAdd.Image = ((System.Drawing.Image)(resources.GetObject("btnAdd.Image")));
            this.btnAdd.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnAdd.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(145, 36);
            this.btnAdd.Text = "Новый источник";
            // 
            // _btnAddCmlEventSource
            // 
            this._btnAddCmlEventSource.Name = "_btnAddCmlEventSource";
            this._btnAddCmlEventSource.Size = new System.Drawing.Size(297, 22);
            this._btnAddCmlEventSource.Text = "Источник событий от ТР-100 GSM III";
            this._btnAddCmlEventSource.Click += new System.EventHandler(this.OnBtnAddCmlEventSourceClick);
            // 
            // _btnAddJupiterEventSource
            // 
            this._btnAddJupiterEventSource.Name = "_btnAddJupiterEventSource";
            this._btnAddJupiterEventSource.Size = new System.Drawing.Size(297, 22);
            this._btnAddJupiterEventSource.Text = "Источник событий от Юпитера";
            this._btnAddJupiterEventSource.Click += new System.EventHandler(this.OnBtnAddJupiterEventSourceClick);
            // 
            // btnEdit
            // 
            this.btnEdit.Image = ((System.Drawing.Image)(resources.GetObject("btnEdit.Image")));
            this.btnEdit.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnEdit.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(127, 36);
            this.btnEdit.Text = "Редактировать";
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Image = ((System.Drawing.Image)(resources.GetObject("btnDelete.Image")));
            this.btnDelete.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(89, 36);
            this.btnDelete.Text = "Удалить";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
            // 
            // btnEnable
            // 
            this.btnEnable.Image = ((System.Drawing.Image)(resources.GetObject("btnEnable.Image")));
            this.btnEnable.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnEnable.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnEnable.Name = "btnEnable";
            this.btnEnable.Size = new System.Drawing.Size(155, 36);
            this.btnEnable.Text = "Включить источник";
            this.btnEnable.Click += new System.EventHandler(this.btnEnable_Click);
            // 
            // btnDisable
            // 
            this.btnDisable.Image = ((System.Drawing.Image)(resources.GetObject("btnDisable.Image")));
            this.btnDisable.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.btnDisable.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnDisable.Name = "btnDisable";
            this.btnDisable.Size = new System.Drawing.Size(163, 36);
            this.btnDisable.Text = "Выключить источник";
            this.btnDisable.Click += new System.EventHandler(this.btnDisable_Click);
            // 
            // lblSourcesTitle
            // 
            this.lblSourcesTitle.AutoSize = true;
            this.lblSourcesTitle.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblSourcesTitle.Location = new System.Drawing.Point(3, 10);
            this.lblSourcesTitle.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
            this.lblSourcesTitle.Name = "lblSourcesTitle";
            this.lblSourcesTitle.Size = new System.Drawing.Size(129, 14);
            this.lblSourcesTitle.TabIndex = 2;
            this.lblSourcesTitle.Text = "Источники событий";
            // 
            // tlpHost
            // 
            this.tlpHost.ColumnCount = 1;
            this.tlpHost.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpHost.Controls.Add(this.lblSourcesTitle, 0, 1);
            this.tlpHost.Controls.Add(this.tsEventSources, 0, 2);
            this.tlpHost.Controls.Add(this.dgEventSources, 0, 3);
            this.tlpHost.Controls.Add(this.gbDetails, 0, 4);
            this.tlpHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpHost.Location = new System.Drawing.Point(0, 0);
            this.tlpHost.Name = "tlpHost";
            this.tlpHost.RowCount = 5;
            this.tlpHost.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpHost.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpHost.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 54.03846F));
            this.tlpHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 45.96154F));
            this.tlpHost.Size = new System.Drawing.Size(750, 586);
            this.tlpHost.TabIndex = 2;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(750, 586);
            this.Controls.Add(this.tlpHost);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "frmMain";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Конфигуратор источников событий протокола CML";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.gbDetails.ResumeLayout(false);
            this.gbDetails.PerformLayout();
            this.tlpDetailsHost.ResumeLayout(false);
            this.tlpDetailsHost.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgEventSources)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventSourceTableBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dSEventSource)).EndInit();
            this.tsEventSources.ResumeLayout(false);
            this.tsEventSources.PerformLayout();
            this.tlpHost.ResumeLayout(false);
            this.tlpHost.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.BindingSource eventSourceTableBindingSource;
        private DSEventSource dSEventSource;
        private System.Windows.Forms.GroupBox gbDetails;
        private System.Windows.Forms.TableLayoutPanel tlpDetailsHost;
        private System.Windows.Forms.Label lblDescriptionValue;
        private System.Windows.Forms.Label lblDescriptionTitle;
        private System.Windows.Forms.Label lblNetworkInterfaceValue;
        private System.Windows.Forms.Label lblNetworkInterfaceTitle;
        private System.Windows.Forms.Label lblInternalNumberValue;
        private System.Windows.Forms.Label lblInternalNumberTitle;
        private System.Windows.Forms.Label lblCommChannelNumValue;
        private System.Windows.Forms.Label lblCommChannelNumTitle;
        private System.Windows.Forms.Label lblObjNumShiftValue;
        private System.Windows.Forms.Label lblObjNumShiftTitle;
        private System.Windows.Forms.DataGridView dgEventSources;
        private System.Windows.Forms.ToolStrip tsEventSources;
        private System.Windows.Forms.ToolStripDropDownButton btnAdd;
        private System.Windows.Forms.ToolStripMenuItem _btnAddCmlEventSource;
        private System.Windows.Forms.ToolStripMenuItem _btnAddJupiterEventSource;
        private System.Windows.Forms.ToolStripButton btnEdit;
        private System.Windows.Forms.ToolStripButton btnDelete;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton btnEnable;
        private System.Windows.Forms.ToolStripButton btnDisable;
        private System.Windows.Forms.Label lblSourcesTitle;
        private System.Windows.Forms.TableLayoutPanel tlpHost;

        #region DataGridView Columns

        private DataGridViewTextBoxColumn titleDataGridViewTextBoxColumn;
        private DataGridViewCheckBoxColumn ColumnEnabled;
        private DataGridViewTextBoxColumn eventSourceTypeColumn;
        private DataGridViewTextBoxColumn paramsDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn ColumnId;

        #endregion
        private Label _lblChannelTypeCaption;
        private Label lblChannelNumberValue;

    }
}
