/*
 * Runs an updater window that fetches a file list from the server, downloads each listed file that
 * is missing locally or whose MD5 differs, and then starts a follow-up program. The constructor
 * takes the update kind from the first command-line argument and hides the window unless that kind
 * is mainup. Loading the form starts a worker thread that retries the list download up to three
 * times, builds updateModel against the locally saved list, stops the MonitorService and
 * AutoUpdate processes and fills urlqueue. NextBeginUpdate and webclient_DownloadFileCompleted
 * then download one queued URL at a time; when the queue empties, copyFile saves the server list
 * as the new local record and ChecktoUpdate launches the next program and ends the process.
 * Because this work runs off the UI thread, every control change goes through BeginInvoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using Common;
using System.Xml;
using log4net;
using System.Threading;

namespace AutoUpdate
{
    public class Main : Form
    {

        /// <summary>
        /// Files chosen for download by startUpdate. Each entry also adds one line to its local
        /// logs list, so both counts match.
        /// </summary>
        List<UpdateModel> updateModel = new List<UpdateModel>();
        /// <summary>
        /// Local copy of the last applied server list. Its absence makes startUpdate treat every
        /// server file as new, and copyFile rewrites it after downloading.
        /// </summary>
        string filepath = AppDomain.CurrentDomain.BaseDirectory + StringHelper.UpdateXML;
        string[] exeArgs;
        /// <summary>
        /// Set once in the constructor, before InitializeComponent. It decides the window's
        /// visibility, which server file list is used and which program ChecktoUpdate starts.
        /// </summary>
        AutoUpdateType updatetype;
        private System.ComponentModel.IContainer components = null;
        PictureBox pictureBox1;
        Label label1;
        ProgressBar progressBar1;
        Label label2;
        ProgressBar progressBar2;
        Label label3;

        /// <summary>
        /// Download URLs consumed one per WebClient download. Only one download is in flight at a
        /// time, so the worker thread and the completion callbacks do not dequeue concurrently.
        /// </summary>
        Queue<string> urlqueue = new Queue<string>();
        /// <summary>
        /// Total queued for this run. It is the maximum of progressBar2 and the denominator of the
        /// progress text.
        /// </summary>
        private int ALLlistUpdateCount = 0;

        public Main(string[] args)
        {
            exeArgs = args;
            updatetype = GetUpdateType();
            // The form is hidden before its controls exist. For startup and serviceup the whole
            // update runs invisibly.
            if (ToHide())
            {
                this.Opacity = 0;
                this.ShowInTaskbar = false;
                this.Hide();
            }
            InitializeComponent();
        } 

 

        private void Main_Load(object sender, EventArgs e)
        {             
            label1.Text = "正在检查更新...";
            // The update blocks on network calls and sleeps, so it runs on a separate thread to
            // keep the window responsive.
            Thread thread = new Thread(startUpdate);
            thread.Start();
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {           
          // Yes ends the whole process at once with exit code 1, even mid-download. No cancels the
          // close, so the window cannot be dismissed while updating.
          DialogResult  result= MessageBox.Show(StringHelper.IsCancelUpdate, StringHelper.Warning, MessageBoxButtons.YesNo);
          if (result == DialogResult.Yes)
          {
              Environment.Exit(1);
          }
          else
          e.Cancel = true;
        }

        /// <summary>
        /// 不显示更新框
        /// </summary>
        bool ToHide()
        {
            bool IsHide = true;
            // Only mainup shows the window. An unknown argument also falls back to mainup in
            // GetUpdateType, so it is shown too.
            if (updatetype == AutoUpdateType.mainup)
            {
                IsHide = false;
            }
            return IsHide;
        }
        /// <summary>
        /// 获取更新类型
        /// </summary>
        AutoUpdateType GetUpdateType()
        {
            AutoUpdateType tp = AutoUpdateType.mainup;
            if (exeArgs != null && exeArgs.Length > 0)
            {
                try
                {
                    // Expects an argument such as "/Type=serviceup", which becomes "serviceup" and
                    // parses to serviceup. If the text matches no member, Enum.Parse throws, and
                    // the empty catch keeps the default mainup.
                    string role = exeArgs[0].Replace("/Type=", "");
                    tp = (AutoUpdateType)Enum.Parse(typeof(AutoUpdateType), role);
                }
                catch (Exception)
                {                  
                }
            }
            return tp;
        }

        private void startUpdate()
        {
          
            CommXmlSerialize serializer = new CommXmlSerialize();

            Autoupdater autoupdater = null;//服务器上的配置信息
            Autoupdater lastautoupdater = null;//本地保存的外部文件信息

            Common.HttpClient httpClient = new Common.HttpClient(StringHelper.UpdateUrl);
            httpClient.TimeOut = 5000;

            this.label1.BeginInvoke(new ThreadStart(()
             => label1.Text = "正在下载更新信息..."));

            // At most three attempts. Each attempt first reads the HTTP stream, then falls back to
            // deserializing straight from the URL with a timestamp query. A null result or an
            // exception waits 2 seconds, including after the last attempt.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    System.IO.Stream xmlstream = httpClient.GetStream();
                    autoupdater = serializer.XmlDeserializeObject<Autoupdater>(xmlstream);
                    if (autoupdater == null)
                    {
                        autoupdater = serializer.XmlDeserializeObject<Autoupdater>(StringHelper.UpdateUrl + "?timespan=" + StringHelper.TimeStamp);
                    }
                    if (autoupdater == null)
                    {
                        label1.BeginInvoke(new ThreadStart(() => { label1.Text = "第" + (i + 1) + "次下载失败，2秒后重试..."; }));
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    label1.BeginInvoke(new ThreadStart(() => { label1.Text = "第" + (i + 1) + "次下载失败，2秒后重试..."; }));
                    Logs.Error("下载更新信息配置文件出错", ex);
                    Thread.Sleep(2000);
                }
            }
            if (autoupdater != null)
            {
                ArrayList logs = new ArrayList();
                //当前存储的信息
                lastautoupdater = serializer.XmlDeserializeObject<Autoupdater>(filepath);
                List<file> filelist = new List<file>();//服务器上文件集
                List<file> lastfilelist = new List<file>();//本地存储的文件集
                // startup and mainup both use the main list; only serviceup uses the service list.
                if (updatetype == AutoUpdateType.serviceup)
                {
                    filelist = autoupdater.service;
                    if (lastautoupdater != null)
                        lastfilelist = lastautoupdater.service;
                }
                else
                {
                    filelist = autoupdater.main;
                    if (lastautoupdater != null)
                        lastfilelist = lastautoupdater.main;
                }
                //统计要更新的文件           
                if (!System.IO.File.Exists(filepath))
                {
                    foreach (file f in filelist)
                    {
                        UpdateModel model1 = new UpdateModel();
                        model1.FileName = f.value;
                        model1.Version = f.Version;
                        updateModel.Add(model1);
                        logs.Add("[log]更新 " + f.value);
                    }
                }
                else
                {

                    // A server file is queued in three cases. It has no entry with the same name
                    // (case-insensitive) in the local record. Its local copy under the startup
                    // path is missing. Or its MD5 differs from the server Checkcode. A matching
                    // name with an equal hash queues nothing.
                    foreach (file f in filelist)
                    {
                        bool isadd = true;
                        foreach (file f2 in lastfilelist)
                        {
                            string lastpath = System.Windows.Forms.Application.StartupPath + @"\" + f2.value;
                            if (f.value.ToLower() == f2.value.ToLower())
                            {
                                isadd = false;
                                if (!System.IO.File.Exists(lastpath))
                                {
                                    UpdateModel model1 = new UpdateModel();
                                    model1.FileName = f.value;
                                    model1.Version = f.Version;
                                    updateModel.Add(model1);
                                    logs.Add("[log]更新 " + f.value);
                                    break;
                                }
                                else if (f.Checkcode.ToLower() != Security.GetMD5HashFromFile(lastpath).ToLower())
                                {
                                    UpdateModel model1 = new UpdateModel();
                                    model1.FileName = f.value;
                                    model1.Version = f.Version;
                                    updateModel.Add(model1);
                                    logs.Add("[log]更新 " + f.value);
                                    break;
                                }
                            }
                        }
                        if (isadd)
                        {
                            UpdateModel model1 = new UpdateModel();
                            model1.FileName = f.value;
                            model1.Version = f.Version;
                            updateModel.Add(model1);
                            logs.Add("[log]更新 " + f.value);
                        }
                    }
                }

                //停止相关进程
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("MonitorService");
                // Kills every running process with each name and waits for it to exit before files
                // are replaced.
                foreach (System.Diagnostics.Process process in processes)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                    System.Diagnostics.Process[] processes2 = System.Diagnostics.Process.GetProcessesByName("AutoUpdate");
                    foreach (System.Diagnostics.Process process in processes2)
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
          

                // Nothing to update leaves urlqueue empty. NextBeginUpdate then goes straight to
                // ChecktoUpdate, and copyFile does not run.
                if (logs.Count > 0)
                {
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\UpdateLog\\");
                    // Empties the UpdateLog folder before any download, so copyFile only sees
                    // files written during this run.
                    string[] files = System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\UpdateLog\\");
                    foreach (string file in files)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            System.IO.File.Delete(file);
                        }
                    }

                    urlqueue.Clear();
                    this.ALLlistUpdateCount = logs.Count;
                    foreach (UpdateModel o in updateModel)
                    {
                        // Each file name is resolved relative to the list URL, replacing its last
                        // segment. A list at .../update/list.xml and the name a.dll give
                        // .../update/a.dll.
                        urlqueue.Enqueue(new Uri(new Uri(StringHelper.UpdateUrl), o.FileName).ToString());
                    }
                    progressBar2.BeginInvoke(new ThreadStart(() => { progressBar2.Maximum = ALLlistUpdateCount; }));
                }
                label1.BeginInvoke(new ThreadStart(() => { label1.Text = "检查完成..."; }));
                //开始下载文件
                NextBeginUpdate();
            }
            else
            {
                label1.BeginInvoke(new ThreadStart(() => { label1.Text = "下载更新信息配置文件失败"; }));
                ChecktoUpdate();
            }
        }
        /// <summary>
        /// Starts the next download, or finishes when the queue is empty. It is re-entered from
        /// webclient_DownloadFileCompleted, so downloads run one after another rather than in
        /// parallel.
        /// </summary>
        void NextBeginUpdate()
        {
            if (urlqueue.Count > 0)
            {
                this.progressBar1.BeginInvoke(new ThreadStart(() =>
                {
                    this.progressBar1.Value = 0;
                }));
                this.progressBar2.BeginInvoke(new ThreadStart(() =>
                {
                    this.progressBar2.PerformStep();
                }));
                this.label1.BeginInvoke(new ThreadStart(() =>
                {
                    // Counts before the dequeue. With three files the text reads 0/3, then 1/3,
                    // then 2/3, while progressBar2 (step 1) advances once per file.
                    this.label1.Text = " 正在更新:" + (ALLlistUpdateCount - urlqueue.Count) + "/" + ALLlistUpdateCount;
                }));
                string url = urlqueue.Dequeue();
                WebClient webclient = new WebClient();
                ServicePointManager.DefaultConnectionLimit = 8;
                webclient.DownloadFileCompleted += webclient_DownloadFileCompleted;
                webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wb_DownloadProgressChanged);
                // Saves to the base directory under the URL's file name with "_temp" removed, so
                // "a_temp.dll" is written as "a.dll" and overwrites it.
                webclient.DownloadFileAsync(new Uri(url), string.Format("{0}/{1}", AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(url).Replace("_temp", "")));
            }
            else
            {
                ChecktoUpdate();
            }
        }
        void wb_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.label3.BeginInvoke(new ThreadStart(() =>
            {
                // Sizes are shown in whole kilobytes using integer division, so 1536 bytes shows
                // as 1KB.
                this.label3.Text = "已下载" + e.BytesReceived / 1024 + "KB /" + e.TotalBytesToReceive / 1024 + "KB";
            }));
            this.progressBar1.BeginInvoke(new ThreadStart(() =>
            {
                this.progressBar1.Value = e.ProgressPercentage;
            }));

        }
        /// <summary>
        /// Runs after each download. It starts the next one, or after the last one copies files and
        /// launches the follow-up program. The event arguments are not read.
        /// </summary>
        void webclient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (urlqueue.Count > 0)
            {
                NextBeginUpdate();
            }
            else
            {
                copyFile();
                ChecktoUpdate();
            }
        }


        /// <summary>
        /// Copies every file in UpdateLog except the list file into the base directory,
        /// overwriting. A failed copy is logged and shown, and the loop goes on with the remaining
        /// files.
        /// </summary>
        void copyFile()
        {

            label1.BeginInvoke(new ThreadStart(() =>
            {
                this.label1.Text = "下载完成";
            }));
            string[] files = System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\UpdateLog\\");
            foreach (string file in files)
            {
                var filename = Path.GetFileName(file);
                if (filename.ToLower() == StringHelper.XML_FileName.ToLower())
                {
                    continue;
                }
                else
                {
                    try
                    {
                        File.Copy(file, AppDomain.CurrentDomain.BaseDirectory + filename, true);
                    }
                    catch (Exception ex)
                    {
                        Logs.Error("复制更新文件出错", ex);
                        label1.BeginInvoke(new ThreadStart(() =>
                        {
                            this.label1.Text = "更新失败，稍后更新...";
                        }));
                    }
                }
            }
            XmlDocument xmldoc = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
            // Fetches the server list again rather than reusing the deserialized object, and
            // stores it at filepath, with DTD processing refused. The next run compares against
            // this copy.
            using (XmlReader reader = XmlReader.Create(StringHelper.UpdateUrl, settings))
            {
                xmldoc.Load(reader);
            }
            xmldoc.Save(filepath);
        }
       
        /// <summary>
        /// Starts the program that matches updatetype and then ends this process with exit code 1,
        /// on every path. A missing program only changes the label before the exit.
        /// </summary>
        void ChecktoUpdate()
        {
            label1.BeginInvoke(new ThreadStart(() => { this.label1.Text = "正在启动..."; }));
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            // This local shadows the filepath field; it holds the executable to start, not the
            // list path.
            string filepath = "";
            try
            {
                switch (updatetype)
                {
                    case AutoUpdateType.startup:
                        filepath = string.Format("{0}\\{1}.exe", Application.StartupPath, "AutoUpdate");
                        // Only startup passes an argument, the text of StartArgs.startup, to the
                        // started AutoUpdate.exe.
                        p.StartInfo.Arguments = StartArgs.startup.ToString();
                        break;
                    case AutoUpdateType.mainup:
                        filepath = string.Format("{0}\\{1}.exe", Application.StartupPath, "AutoUpdate");
                        break;
                    case AutoUpdateType.serviceup:
                        filepath = string.Format("{0}\\{1}.exe", Application.StartupPath, "MonitorService");
                        break;
                    // Any other kind leaves the path empty. File.Exists then fails and the
                    // missing-file message is shown.
                    default:
                        break;
                }

                if (File.Exists(filepath))
                {
                    p.StartInfo.FileName = filepath;
                    p.Start();
                }
                else
                {
                    label1.BeginInvoke(new ThreadStart(() => { this.label1.Text = "正在启动失败,缺少文件"; }));
                }
                UIPlus ui = new UIPlus();
                ui.ProcessApp("MonitorService", 1);
            }
            catch (Exception ex)
            {
                // On an exception the message stays visible for 7 seconds before the process
                // exits. The finally block still closes the process handle.
                Logs.Error("启动时出现异常! 启动的文件：" + filepath, ex);
                label1.BeginInvoke(new ThreadStart(() => { this.label1.Text = "正在启动失败,出现异常"; }));
                Thread.Sleep(7000);
                Environment.Exit(1);
            }
            finally
            {
                p.Close();
            }
            // The 2-second pause lets the last status text show before the forced exit.
            Thread.Sleep(2000);
            Environment.Exit(1);
        }

        /// <summary>
        /// Disposes the designer container when disposing is true, then lets the base form release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls. progressBar1 shows per-file percent, label3 shows
        /// kilobytes and progressBar2 shows files done. progressBar2 Step is 1 so each PerformStep
        /// counts one file. The Load and FormClosing handlers are attached here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label3 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::AutoUpdate.Properties.Resources.logo;
            this.pictureBox1.Location = new System.Drawing.Point(8, 9);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(90, 83);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(110, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 6;
            this.label1.Text = "label1";
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new System.Drawing.Point(104, 28);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(354, 12);
            this.progressBar2.Step = 1;
            this.progressBar2.TabIndex = 8;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label2.ForeColor = System.Drawing.Color.Green;
            this.label2.Location = new System.Drawing.Point(110, 80);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(347, 12);
            this.label2.TabIndex = 9;
            this.label2.Text = "label2";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(104, 63);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(354, 12);
            this.progressBar1.TabIndex = 10;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(110, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(65, 12);
            this.label3.TabIndex = 11;
            this.label3.Text = "label3";
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(470, 102);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AutoUpdate";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
