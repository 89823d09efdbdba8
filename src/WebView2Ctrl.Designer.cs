using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;

namespace claedge
{
    public partial class WebView2Ctrl : UserControl
    {
        private NativeWindow ParentWindow = null;
        protected bool bIsReady = false;

        /// <summary> 
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected WebView2 webView;

        public WebView2Ctrl(Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties creationProperties, string additionalBrowserArguments)
        {
            InitializeComponent();

            InitializeWebView(creationProperties, additionalBrowserArguments);
        }
        private void InitializeWebView(Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties creationProperties, string additionalBrowserArguments)
        {
            if (string.IsNullOrEmpty(additionalBrowserArguments))
            {
                webView.CreationProperties = creationProperties;

                InitializeAsync();
            }
            else
            {
                InitializeAsync(creationProperties, additionalBrowserArguments);
            }
        }
        private async void InitializeAsync()
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                OnCoreWebView2InitializationCompleted();
            }
            catch (Exception err)
            {
                PInvoke.PInvoker.DebugInfo(string.Format("InitializeAsync() exception {0}", err));
            }
        }

        private async void InitializeAsync(Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties creationProperties, string additionalBrowserArguments)
        {
            try
            {
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    creationProperties?.BrowserExecutableFolder,
                    creationProperties?.UserDataFolder,
                    new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(null, null, null, false)
                    {
                        Language = creationProperties?.Language,
                        AdditionalBrowserArguments = additionalBrowserArguments
                    });
                await webView.EnsureCoreWebView2Async(env);
                OnCoreWebView2InitializationCompleted();
            }
            catch (Exception err)
            {
                PInvoke.PInvoker.DebugInfo(string.Format("InitializeAsync({0}) exception {1}", additionalBrowserArguments, err));
            }
        }
        protected virtual void OnCoreWebView2InitializationCompleted()
        {
            this.bIsReady = true;
        }

        public void SetParentWindow(IntPtr hwnd)
        {
            this.ParentWindow = NativeWindow.FromHandle(hwnd);
        }

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            this.webView.Dispose();
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary> 
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.webView = new WebView2();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.CreationProperties = null;
            this.webView.Dock = DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(257, 156);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            // 
            // WebView2Ctrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.webView);
            this.Margin = new Padding(0);
            this.Name = "WebView2Ctrl";
            this.Size = new System.Drawing.Size(257, 156);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
