/*
 * Shows a modal, top-most dialog for one step of signing in: entering a phone number, the received
 * code, or the two-factor password. The caller picks the step through one of the ShowDialog
 * methods, which disables the other steps' inputs and records a timeout before the form loads. On
 * load, a one-second timer counts down on the Cancel button and closes the dialog with Cancel when
 * it runs out; any click or typing stops the countdown. Each step's button checks its input,
 * stores it in a public field and closes the dialog with OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Telegram
{
    public class FormUserAuthorized : Form
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams handleParam = base.CreateParams;
                // Adds bit 8 to the extended style that the window handle is created with, and
                // keeps all the base style bits.
                handleParam.ExStyle |= 8;
                return handleParam;
            }
        }

        /// <summary>
        /// These public fields hold the dialog's results; each one is set only when its step's
        /// button is pressed.
        /// </summary>
        public string user_phone = "";
        public string auth_code = "";
        public string auth_password = "";
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button but_sendcode;
        private System.Windows.Forms.Button but_auth;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox text_code;
        private System.Windows.Forms.Button but_cancel;
        private System.Windows.Forms.TextBox text_phone;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox text_password;
        private System.Windows.Forms.Button but_2factorauth;

        /// <summary>
        /// Stays null until Load starts a countdown, which happens only when TimeoutForm is
        /// positive; the handlers below check for null for that reason.
        /// </summary>
        private System.Windows.Forms.Timer TimerTimeout = null;
        private int TimeoutForm = 0;
        private string TextCancel = "";

        private System.ComponentModel.IContainer components = null;


        public FormUserAuthorized()
        {
            InitializeComponent();
        }


        internal DialogResult ShowDialogPhone(int timeoutForm)
        {
            // Must be set before ShowDialog, because the Load handler reads it to decide whether
            // to start the countdown.
            TimeoutForm = timeoutForm;

            text_code.Enabled = false;
            but_auth.Enabled = false;
            text_password.Enabled = false;
            but_2factorauth.Enabled = false;

            this.ActiveControl = text_phone;
            return ShowDialog();
        }


        internal DialogResult ShowDialogCode(int timeoutForm)
        {
            TimeoutForm = timeoutForm;

            text_phone.Enabled = false;
            but_sendcode.Enabled = false;
            text_password.Enabled = false;
            but_2factorauth.Enabled = false;

            this.ActiveControl = text_code;
            return ShowDialog();
        }


        internal DialogResult ShowDialogPassword(int timeoutForm)
        {
            TimeoutForm = timeoutForm;

            text_phone.Enabled = false;
            but_sendcode.Enabled = false;
            text_code.Enabled = false;
            but_auth.Enabled = false;

            this.ActiveControl = text_password;
            return ShowDialog();
        }


        private void FormUserAuthorized_Load(object sender, EventArgs e)
        {
            Activate();

            // The original Cancel text is kept so the countdown suffix can be rebuilt on each tick
            // and removed later.
            TextCancel = but_cancel.Text;
            if (TimeoutForm > 0)
            {
                TimerTimeout = new System.Windows.Forms.Timer();
                TimerTimeout.Tick += TimerTimeout_Tick;
                TimerTimeout.Interval = 1000;
                TimerTimeout.Start();
            }
        }

        private void TimerTimeout_Tick(object sender, EventArgs e)
        {
            // With a timeout of 3, the ticks show 2, 1 and 0 on Cancel, and the fourth tick closes
            // the dialog with Cancel, about four seconds after load.
            if (TimeoutForm > 0)
            {
                TimeoutForm--;
                but_cancel.Text = string.Format("{0} ({1})", TextCancel, TimeoutForm);
            }
            else
            {
                if (TimeoutForm <= 0)
                {
                    TimerTimeout.Stop();
                    DialogResult = DialogResult.Cancel;
                    this.Close();
                }
            }
        }

        private void but_cancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void but_sendcode_Click(object sender, EventArgs e)
        {
            // If the formatted number is empty, an error is shown and the dialog stays open;
            // otherwise setting DialogResult closes the modal dialog with OK.
            user_phone = ClassSystem.formatPhoneNumber(text_phone.Text);
            if (user_phone.Length == 0)
            {
                ClassSystem.MessageError("Enter your phone number");
            }
            else
                DialogResult = DialogResult.OK;
        }

        private void but_auth_Click(object sender, EventArgs e)
        {
            auth_code = text_code.Text;
            if (auth_code.Length == 0)
            {
                ClassSystem.MessageError("Enter auth code");
            }
            else
                DialogResult = DialogResult.OK;
        }

        private void but_2factorauth_Click(object sender, EventArgs e)
        {
            auth_password = text_password.Text;
            if (auth_password.Length == 0)
            {
                ClassSystem.MessageError("Enter auth password");
            }
            else
                DialogResult = DialogResult.OK;
        }


        /// <summary>
        /// Any interaction stops the countdown for good and restores the plain Cancel text; the
        /// timer is not started again.
        /// </summary>
        private void control_Click(object sender, EventArgs e)
        {
            if (TimerTimeout != null)
            {
                TimerTimeout.Stop();
            }
            but_cancel.Text = TextCancel;
        }

        private void text_TextChanged(object sender, EventArgs e)
        {
            if (TimerTimeout != null)
            {
                TimerTimeout.Stop();
            }
            but_cancel.Text = TextCancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUserAuthorized));
            this.label1 = new System.Windows.Forms.Label();
            this.but_sendcode = new System.Windows.Forms.Button();
            this.but_auth = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.text_code = new System.Windows.Forms.TextBox();
            this.but_cancel = new System.Windows.Forms.Button();
            this.text_phone = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.text_password = new System.Windows.Forms.TextBox();
            this.but_2factorauth = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // but_sendcode
            // 
            resources.ApplyResources(this.but_sendcode, "but_sendcode");
            this.but_sendcode.Name = "but_sendcode";
            this.but_sendcode.UseVisualStyleBackColor = true;
            this.but_sendcode.Click += new System.EventHandler(this.but_sendcode_Click);
            // 
            // but_auth
            // 
            resources.ApplyResources(this.but_auth, "but_auth");
            this.but_auth.Name = "but_auth";
            this.but_auth.UseVisualStyleBackColor = true;
            this.but_auth.Click += new System.EventHandler(this.but_auth_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // text_code
            // 
            resources.ApplyResources(this.text_code, "text_code");
            this.text_code.Name = "text_code";
            this.text_code.Click += new System.EventHandler(this.control_Click);
            this.text_code.TextChanged += new System.EventHandler(this.text_TextChanged);
            // 
            // but_cancel
            // 
            this.but_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.but_cancel, "but_cancel");
            this.but_cancel.Name = "but_cancel";
            this.but_cancel.UseVisualStyleBackColor = true;
            this.but_cancel.Click += new System.EventHandler(this.but_cancel_Click);
            // 
            // text_phone
            // 
            resources.ApplyResources(this.text_phone, "text_phone");
            this.text_phone.Name = "text_phone";
            this.text_phone.Click += new System.EventHandler(this.control_Click);
            this.text_phone.TextChanged += new System.EventHandler(this.text_TextChanged);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // text_password
            // 
            resources.ApplyResources(this.text_password, "text_password");
            this.text_password.Name = "text_password";
            this.text_password.Click += new System.EventHandler(this.control_Click);
            this.text_password.TextChanged += new System.EventHandler(this.text_TextChanged);
            // 
            // but_2factorauth
            // 
            resources.ApplyResources(this.but_2factorauth, "but_2factorauth");
            this.but_2factorauth.Name = "but_2factorauth";
            this.but_2factorauth.UseVisualStyleBackColor = true;
            this.but_2factorauth.Click += new System.EventHandler(this.but_2factorauth_Click);
            // 
            // FormUserAuthorized
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.but_cancel;
            this.Controls.Add(this.but_2factorauth);
            this.Controls.Add(this.text_password);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.text_phone);
            this.Controls.Add(this.but_cancel);
            this.Controls.Add(this.text_code);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.but_auth);
            this.Controls.Add(this.but_sendcode);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormUserAuthorized";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormUserAuthorized_Load);
            this.Click += new System.EventHandler(this.control_Click);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
