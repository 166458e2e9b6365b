namespace LocalServiceContainer
{
    public class InputParamDlg : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button okBtn;
        private System.Windows.Forms.Button cancelBtn;

        public System.Collections.Generic.List<System.Windows.Forms.TextBox> Inputs = new System.Collections.Generic.List<System.Windows.Forms.TextBox>();

        public InputParamDlg()
        {
            InitializeComponent();
        }

        public void CreateParamters(EasyGame.ParameterData[] paramters)
        {
            int totalHeight = 20;
            foreach(EasyGame.ParameterData p in paramters)
            {
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                System.Windows.Forms.TextBox input = new System.Windows.Forms.TextBox();
                label.AutoSize = true;
                label.Name = p.Name;
                label.Text = p.Name + ": ";
                label.Font = Font;

                label.Location = new System.Drawing.Point(120 - label.PreferredWidth, totalHeight);
                input.Location = new System.Drawing.Point(120, totalHeight);
                input.Size = new System.Drawing.Size(250, 22);

                Inputs.Add(input);

                Controls.Add(input);
                Controls.Add(label);
                totalHeight = totalHeight + 32;
            }

            Size = new System.Drawing.Size(Size.Width, totalHeight + Size.Height);
            PerformLayout();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // okBtn
            // 
            this.okBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okBtn.Location = new System.Drawing.Point(722, 223);
            this.okBtn.Margin = new System.Windows.Forms.Padding(10, 10, 10, 10);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new System.Drawing.Size(238, 74);
            this.okBtn.TabIndex = 0;
            this.okBtn.Text = "OK";
            this.okBtn.UseVisualStyleBackColor = true;
            // 
            // cancelBtn
            // 
            this.cancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(978, 223);
            this.cancelBtn.Margin = new System.Windows.Forms.Padding(10, 10, 10, 10);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(238, 74);
            this.cancelBtn.TabIndex = 0;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            // 
            // InputParamDlg
            // 
            this.AcceptButton = this.okBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(240F, 240F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.cancelBtn;
            this.ClientSize = new System.Drawing.Size(1254, 336);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.okBtn);
            this.Font = new System.Drawing.Font("Tahoma", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(10, 10, 10, 10);
            this.Name = "InputParamDlg";
            this.Text = "Input the paramters";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
