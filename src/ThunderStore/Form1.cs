/*
 * Splits mailbox files into one .eml file per message, copying the input folder tree into an
 * archive folder. A run starts from the Store button, or from the form's load when -QuietMode is
 * given. DoIt resolves the output and input folders, then TraverseFolder walks the input tree and
 * calls DoParse for each mailbox file. DoParse splits the file at "From - " lines and names each
 * message from its first Subject and Date lines, using GetDateStringToInts for the file time and
 * FixPathString for the name. The folder fields, thisOffsetPath and the per-message header fields
 * are shared state between these methods.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Utility.BrowseForFolder;

namespace ThunderStore
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.TextBox OutLocation1;
		private System.Windows.Forms.TextBox InputLocation1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ListBox listBox1;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Button button4;
		private System.Windows.Forms.CheckBox checkBox2;
		private System.Windows.Forms.CheckBox checkBox3;

		/// <summary>
		/// Set in Form1_Load and replaced from the output text box by GetOutPutLocation on each
		/// run. Paths and the log file name are appended to it directly, so it must end in a
		/// directory separator.
		/// </summary>
		string	OutputFolder = "";
		/// <summary>
		/// Kept only if it names an existing directory. Otherwise GetInputLocation replaces it.
		/// TraverseFolder cuts its length off each file's directory to get the relative path.
		/// </summary>
		string	InputFolder  = "Default Thunderbird Folder";
		string	thisFile     = "";
		string	TempFileName = "";
		string	thisFileName = "";
		string  Version = "Beta 0.5";
		/// <summary>
		/// Only assigned here, so every command-line switch except -QuietMode is ignored, and the
		/// browse buttons and log checkbox stay disabled.
		/// </summary>
		bool    PlusMode = false;
		bool	QuietMode, ForceAll, LogToFile, IncludeInBox, IncludeTrash;

		/// <summary>
		/// Per-message header state, reset at each "From - " separator. Only the first Subject and
		/// Date line of each message is kept.
		/// </summary>
		private bool FoundSubject;
		private bool FoundDate;
		private string  SubjectString;
		private string  DateString;
		string  input;
		/// <summary>
		/// Directory of the current mailbox relative to InputFolder, ending in a separator, or ""
		/// at the root. TraverseFolder sets it before each DoParse call.
		/// </summary>
		string   thisOffsetPath;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.OutLocation1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.button2 = new System.Windows.Forms.Button();
			this.InputLocation1 = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.button3 = new System.Windows.Forms.Button();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.checkBox3 = new System.Windows.Forms.CheckBox();
			this.checkBox2 = new System.Windows.Forms.CheckBox();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.button4 = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.SuspendLayout();
			// 
			// OutLocation1
			// 
			this.OutLocation1.Enabled = false;
			this.OutLocation1.Location = new System.Drawing.Point(8, 32);
			this.OutLocation1.Name = "OutLocation1";
			this.OutLocation1.Size = new System.Drawing.Size(288, 20);
			this.OutLocation1.TabIndex = 0;
			this.OutLocation1.Text = @"c:\ThunderStor\";
			this.OutLocation1.TextChanged += new System.EventHandler(this.OutLocation1_TextChanged);
			// 
			// button1
			// 
			this.button1.Font = new System.Drawing.Font("Times New Roman", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.button1.Image = ((System.Drawing.Image)(resources.GetObject("button1.Image")));
			this.button1.Location = new System.Drawing.Point(136, 152);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(392, 88);
			this.button1.TabIndex = 1;
			this.button1.Text = "Store Mail Now >>>";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.button2);
			this.groupBox1.Controls.Add(this.OutLocation1);
			this.groupBox1.Location = new System.Drawing.Point(136, 72);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(392, 72);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Output Files Location";
			// 
			// button2
			// 
			this.button2.Enabled = false;
			this.button2.Location = new System.Drawing.Point(312, 32);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(72, 24);
			this.button2.TabIndex = 1;
			this.button2.Text = "browse";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// InputLocation1
			// 
			this.InputLocation1.Enabled = false;
			this.InputLocation1.Location = new System.Drawing.Point(144, 32);
			this.InputLocation1.Name = "InputLocation1";
			this.InputLocation1.Size = new System.Drawing.Size(288, 20);
			this.InputLocation1.TabIndex = 3;
			this.InputLocation1.Text = "ThunderBird Default Folder";
			this.InputLocation1.TextChanged += new System.EventHandler(this.InputLocation1_TextChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.listBox1);
			this.groupBox2.Location = new System.Drawing.Point(136, 248);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(392, 112);
			this.groupBox2.TabIndex = 5;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Log";
			// 
			// listBox1
			// 
			this.listBox1.HorizontalScrollbar = true;
			this.listBox1.Items.AddRange(new object[] {
													   "Results of Actions"});
			this.listBox1.Location = new System.Drawing.Point(16, 24);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(360, 69);
			this.listBox1.TabIndex = 0;
			this.listBox1.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(16, 16);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(96, 24);
			this.button3.TabIndex = 6;
			this.button3.Text = "Home Page";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.checkBox3);
			this.groupBox3.Controls.Add(this.checkBox2);
			this.groupBox3.Controls.Add(this.checkBox1);
			this.groupBox3.Location = new System.Drawing.Point(8, 56);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(120, 280);
			this.groupBox3.TabIndex = 7;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Options";
			// 
			// checkBox3
			// 
			this.checkBox3.Location = new System.Drawing.Point(8, 88);
			this.checkBox3.Name = "checkBox3";
			this.checkBox3.TabIndex = 2;
			this.checkBox3.Text = "Include Trash";
			this.checkBox3.CheckedChanged += new System.EventHandler(this.checkBox3_CheckedChanged);
			// 
			// checkBox2
			// 
			this.checkBox2.Location = new System.Drawing.Point(8, 56);
			this.checkBox2.Name = "checkBox2";
			this.checkBox2.TabIndex = 1;
			this.checkBox2.Text = "Include InBox";
			this.checkBox2.CheckedChanged += new System.EventHandler(this.checkBox2_CheckedChanged);
			// 
			// checkBox1
			// 
			this.checkBox1.Enabled = false;
			this.checkBox1.Location = new System.Drawing.Point(8, 24);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.TabIndex = 0;
			this.checkBox1.Text = "Log To File";
			this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.button4);
			this.groupBox4.Location = new System.Drawing.Point(136, 8);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(392, 56);
			this.groupBox4.TabIndex = 8;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Mail Location";
			// 
			// button4
			// 
			this.button4.Enabled = false;
			this.button4.Location = new System.Drawing.Point(312, 24);
			this.button4.Name = "button4";
			this.button4.Size = new System.Drawing.Size(72, 23);
			this.button4.TabIndex = 0;
			this.button4.Text = "browse";
			this.button4.Click += new System.EventHandler(this.button4_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(536, 365);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.InputLocation1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox4);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "ThunderStor - Simple Mode";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The handler is registered before Run, so exceptions on the UI thread reach the
			// Abort/Retry/Ignore dialog instead of ending the process.
			ThreadExceptionHandler eh = new ThreadExceptionHandler();
			Application.ThreadException += new ThreadExceptionEventHandler(eh.Application_ThreadException);
			Application.Run(new Form1());
		}


		/// <summary>
		/// The text box value always replaces the field's earlier value, including any -OutPath
		/// value. A missing folder falls back to the fixed default, which is created if needed and
		/// written back to the text box.
		/// </summary>
		private void GetOutPutLocation(ref string OutputFolder)
		{
			OutputFolder = OutLocation1.Text;

			if ( ! System.IO.Directory.Exists(OutputFolder) )
			{
				OutputFolder = "c:\\ThunderStor\\";
				OutLocation1.Text = OutputFolder;

				if ( ! System.IO.Directory.Exists(OutputFolder) )
				{
					System.IO.Directory.CreateDirectory(OutputFolder);
					if ( ! QuietMode )
						DoLogActivity(OutputFolder + " Created! ");
				}
			}
		}

		/// <summary>
		/// Fallbacks in order: the current value (set from the command line), the input text box,
		/// the first *.default profile, then a fixed path. Each step runs only if the path before
		/// it is not an existing directory.
		/// </summary>
		private void GetInputLocation(ref string InputFolder)
		{
			// check for cmd-line param input path
			if ( !  System.IO.Directory.Exists(InputFolder) )
				InputFolder = InputLocation1.Text;

			// use APPDATA w/ specified path
			if ( !  System.IO.Directory.Exists(InputFolder) )
			{
				DoLogActivity ("Input Folder " + InputFolder + " Not Found! " );
				// This falls back to the first "*.default" profile under %APPDATA%. When the
				// Profiles folder is missing or holds no such profile, the hard coded default
				// below is tried.
				string p = System.Environment.GetEnvironmentVariable("APPDATA") +"\\Thunderbird\\Profiles\\".Replace('\\', System.IO.Path.DirectorySeparatorChar);
				string [] pd = new string [0];
				if ( System.IO.Directory.Exists(p) )
					pd = System.IO.Directory.GetDirectories(p, "*.default");
				if ( pd.Length > 0 )
				{
					InputFolder = pd[0] + "\\Mail\\Local Folders\\".Replace('\\', System.IO.Path.DirectorySeparatorChar);
					DoLogActivity ("Input Folder " + InputFolder + " Was Found! " );
				}
			}

			// hard coded last default
			if ( !  System.IO.Directory.Exists(InputFolder) )
			{
				DoLogActivity (InputFolder + " Does NOT Exist! ");
				if (! QuietMode)
					MessageBox.Show(InputFolder + " Does NOT Exist! ");

				InputFolder = "C:\\Documents and Settings\\jdoe.EXAMPLE\\Application Data\\Thunderbird\\Profiles\\nlgoewlz.default\\Mail\\Local Folders\\";
				// The text box shows the last path tried, even when that path is missing too.
				InputLocation1.Text = InputFolder;

				if ( !  System.IO.Directory.Exists(InputFolder) )
					DoLogActivity ("Major Input Folder Failure :" + InputFolder + " Does NOT Exist! ");

			}
		}

		
		/// <summary>
		/// Depth-first: the files of a directory are processed before its subdirectories. Index,
		/// .dat and .html files are skipped, and Trash and Inbox unless their options are ticked.
		/// Every other file, including one with no extension, is parsed as a mailbox.
		/// </summary>
		private void TraverseFolder (System.IO.DirectoryInfo dir)
		{
			string thispath;

			System.IO.FileInfo[] filearr = dir.GetFiles();
			foreach (System.IO.FileInfo fi in filearr)
			{
				if ( fi.Extension == ".msf" )
					continue;

				if ( fi.Extension == ".dat" )
					continue;

				if ( fi.Extension == ".html" )
					continue;

				if ( fi.Name == "Trash" && fi.Extension != ".sbd" && !IncludeTrash)
					continue;

				if ( fi.Name == "Inbox" && fi.Extension != ".sbd" && !IncludeInBox)
					continue;

				// The path relative to the input root, ending in a directory separator, is recreated
				// under OutputFolder. This depends on InputFolder ending in a directory separator.
				thispath = fi.Directory.ToString() + System.IO.Path.DirectorySeparatorChar;
				// Example: with InputFolder "C:\in\" (6 characters), a file in C:\in\Sub.sbd gives
				// thispath "C:\in\Sub.sbd\" and offset "Sub.sbd\". A file in the root gives a
				// thispath as long as InputFolder, so the offset is "".
				if ( thispath.Length > InputFolder.Length )
					thisOffsetPath = thispath.Substring(InputFolder.Length) ;
				else
					thisOffsetPath = "";

				DoParse (fi.Name);
			}	

			System.IO.DirectoryInfo[] subdirarr = dir.GetDirectories();
			foreach (System.IO.DirectoryInfo thissubdir in subdirarr)
				TraverseFolder (thissubdir); 
		}
	
		/// <summary>
		/// Turns the separators into spaces and splits the result into tokens. For "Date: Tue, 05
		/// Mar 2002 14:30:15 +0000" the tokens are Date, Tue, 05, Mar, 2002, 14, 30, 15, +0000,
		/// giving day 5, March, 2002, 14:30:15.
		/// </summary>
		private void GetDateStringToInts(string DateString, ref int intMon, ref int intDay, ref int intYr, ref int intHr, ref int intMin, ref int intSec)
		{
			DateString = DateString.Replace(":"," ");
			DateString = DateString.Replace("-"," ");
			DateString = DateString.Replace("/"," ");
			DateString = DateString.Replace("\\"," ");
			
			DateString = DateString.Replace("("," ");
			DateString = DateString.Replace(")"," ");
			DateString = DateString.Replace("."," ");
			DateString = DateString.Replace(","," ");

			Regex myRegex = new Regex( @"\S+" );
			MatchCollection theMatches = myRegex.Matches(DateString);

			string [] datearr = new string [theMatches.Count];
			for ( int i = 0; i < theMatches.Count; i++) 
				datearr[i] = theMatches[i].Value;

			// adder -1 assumes no weekday, so the day is token 1. When token 1 is not a number, as
			// with "Tue", adder becomes 0 and every index shifts up by one.
			int adder = -1;
			try 
			{
				intDay = Convert.ToInt16 (datearr[1]) ;
			}
			catch
			{
				adder = 0;
			}

			try 
			{
				// A day token that is not a number means the header is not understood. All six
				// outputs get the fixed fallback values.
				intDay = Convert.ToInt16 (datearr[2 + adder]) ;
			}
			catch
			{
				intYr = 1980;
				intMon = 1;
				intDay = 1;

				intHr = 12;
				intMin = 59;
				intSec = 59;

				return;	// bad so base on the zeria second = 1/1/1980 12:59:59
			}

			// The year conversion has no guard, so a token that is not a number throws out of this
			// method into DoParse.
			intYr  = Convert.ToInt16 (datearr[4 + adder]) ;

			// Each Length test guards the index that it reads, so a missing hour, minute or second
			// counts as 0.
			if (		datearr.Length > 5 + adder)
				intHr  = Convert.ToInt16 (datearr[5 + adder]) ;
			else
				intHr = 0;

			if (		datearr.Length > 6 + adder)
				intMin = Convert.ToInt16 (datearr[6 + adder]) ;
			else
				intMin = 0;

			if (		datearr.Length > 7 + adder)
				intSec = Convert.ToInt16 (datearr[7 + adder]) ;
			else
				intSec = 0;

			// Only seconds are clamped, so a leap second of 60 becomes 59. Hours and minutes are
			// passed on as parsed.
			if ( intSec < 0 )
				intSec = 0;
			if ( intSec > 59 )
				intSec = 59;

			// Years 00-49 map to 2000-2049. Any other year below 1900 is 1900 plus the year, so
			// 50-99 map to 1950-1999 and 102 is 2002.
			if ( intYr < 1900)
			{
				if ( intYr < 50)
					intYr = intYr + 2000; 
				else
					intYr = intYr + 1900; 
			}
			else if ( intYr > 2100 )
				intYr = 2099;

			// An unknown month token leaves intMon as the caller passed it, which in DoParse is 12
			// unless an earlier Date line set it.
			switch (datearr[3+adder])
			{						    
				case "Jan":   intMon = 1; break;						    
				case "Feb":   intMon = 2;  break;						    
				case "Mar":   intMon = 3;  break;						    
				case "Apr":   intMon = 4;  break;						    
				case "May":   intMon = 5;  break;						    
				case "Jun":   intMon = 6;  break;						    
				case "Jul":   intMon = 7;  break;						    
				case "Aug":   intMon = 8;  break;						    
				case "Sep":   intMon = 9;  break;						    
				case "Oct":   intMon = 10;  break;						    
				case "Nov":   intMon = 11;  break;						    
				case "Dec":   intMon = 12;  break;						    
			}
		}


		/// <summary>
		/// Each character below '0', above 'z' or in InvalidPathChars becomes '_'. This already
		/// covers spaces, quotes, commas and brackets. The Replace calls then catch ':', '&lt;',
		/// '&gt;', '?' and '\'. Example: "Subject: Hi!" becomes "Subject__Hi_". Characters such as
		/// ';', '=', '@', '[' and '^' are kept.
		/// </summary>
		private void FixPathString(ref string thisPath)
		{
			char [] bad = System.IO.Path.InvalidPathChars;
			char [] testCharArray = thisPath.ToCharArray();

			for(int i=0; i<testCharArray.Length; i++)
			{
				for(int j=0;j<bad.Length;j++)
					if (testCharArray[i]== bad[j] || testCharArray[i] > 'z' || testCharArray[i] < '0')
					{
						testCharArray [i] = '_';
					}
			}

			thisPath = new string (testCharArray);

			thisPath = thisPath.Replace(":","_");  
			thisPath = thisPath.Replace(" ","_");  
			thisPath = thisPath.Replace("/","_");  
			thisPath = thisPath.Replace(",","_");  
			thisPath = thisPath.Replace("\"","_");  
			thisPath = thisPath.Replace("'","_");  
			thisPath = thisPath.Replace(">","_");  
			thisPath = thisPath.Replace("<","_");  
			thisPath = thisPath.Replace("|","_");  
			thisPath = thisPath.Replace("\\","_");  
			thisPath = thisPath.Replace("*","_");  
			thisPath = thisPath.Replace("?","_");  
		}

		/// <summary>
		/// Runs the command through the shell named by COMSPEC with /c and returns without waiting
		/// for it.
		/// </summary>
		public static void ExecThroughCmdShell(string command)
		{
			Process.Start(Environment.GetEnvironmentVariable("COMSPEC"), " /c " + command);
		}

		/// <summary>
		/// The newest entry goes to the top of the list box. With LogToFile, each call opens,
		/// appends to and closes thunderstor.log in OutputFolder. Quiet mode hides the list but not
		/// the file.
		/// </summary>
		private void DoLogActivity (string thisActivity)
		{
			if (! QuietMode)
				listBox1.Items.Insert(0, thisActivity);
			if ( LogToFile )
			{
				FileStream fs1 = new FileStream(OutputFolder+"thunderstor.log", FileMode.Append, FileAccess.Write);
				StreamWriter sw1 = new StreamWriter(fs1);
				sw1.WriteLine (thisActivity );
				sw1.Flush();
				sw1.Close();
			}
		}

		/// <summary>
		/// Defaults used when a message has no parseable Date line. They are restored after each
		/// message.
		/// </summary>
		private void DoParse(string thisFile)
		{
			// tmp bad dates
			int intYr = 1999;	
			int intMon =  12;
			int intDay =  31;	

			int intHr =  23;
			int intMin =  59;
			int intSec =  59;
	
			if (! System.IO.File.Exists(InputFolder+thisOffsetPath+thisFile))
			{
				if (! QuietMode )
					MessageBox.Show (" can not find file: " + InputFolder+thisOffsetPath+thisFile );
				return;
			}
			if (! QuietMode )
				DoLogActivity ("Checking Mail Box :" + OutputFolder+thisOffsetPath+thisFile + " ...");

			DateTime cd;
			DateTime od;
			// The archive folder's last-write time records when this mailbox was last archived. It
			// is set to the current time at the end of every DoParse.
			if ( System.IO.Directory.Exists(OutputFolder+thisOffsetPath+thisFile) )
				od = System.IO.Directory.GetLastWriteTime(OutputFolder+thisOffsetPath+thisFile);
			else
				od = System.DateTime.Now;

			if ( System.IO.File.Exists(InputFolder+thisOffsetPath+thisFile) )
				cd = System.IO.File.GetLastWriteTime(InputFolder+thisOffsetPath+thisFile);
			else
				return;


			if ( System.IO.Directory.Exists(OutputFolder+thisOffsetPath+thisFile) &&
				System.IO.File.Exists(InputFolder+thisOffsetPath+thisFile) )
			{
				TimeSpan sp = cd.Subtract(od);
				// A mailbox not modified since that time is skipped unless ForceAll is set. When
				// the folder does not exist yet, this check does not run.
				if ( (sp.TotalHours) <= 0 )
					if ( !  ForceAll )
						return;	// last mod time NOT newer
			}				

			DoLogActivity ("ThunderBird mbox date    : " +cd);
			DoLogActivity ("ThunderStor archive date : " +od);

			
			if ( ! System.IO.Directory.Exists(OutputFolder+thisOffsetPath+thisFile) )
			{
				System.IO.DirectoryInfo thisdir = System.IO.Directory.CreateDirectory(OutputFolder+thisOffsetPath+thisFile);
				DoLogActivity ("Created Folder :" + thisdir.FullName);
			}
			
			// The mailbox is read, and the .eml files written, as Latin-1, which maps each byte to
			// one character and back, so 8-bit text and raw bytes are kept as they are.
			Encoding latin1 = Encoding.GetEncoding(28591);
			// Each message is first written to a fresh temp file, then moved into place once its
			// separator or the end of the mailbox is reached.
			TempFileName = System.IO.Path.GetTempFileName();
			FileStream fs = new FileStream( TempFileName, FileMode.OpenOrCreate, FileAccess.Write);
			StreamWriter sw = new StreamWriter(fs, latin1);
			
			FoundSubject = false;
			FoundDate = false;
			SubjectString = "(no subject)";
			DateString = "(no date)";

			StreamReader sr = new StreamReader( InputFolder+thisOffsetPath+thisFile ,latin1);
			// ReadLine strips the line endings and WriteLine adds the writer's own newline, so the
			// .eml line endings follow the platform.
			while ( (input = sr.ReadLine()) != null )
			{
				// The search is not limited to the header block. In a message with no Subject
				// header, a body line starting "Subject:" is used.
				if ( input.StartsWith("Subject:") && !FoundSubject)
				{
					SubjectString = input;
					FoundSubject = true;
				}

				if ( input.StartsWith("Date:") && !FoundDate )
				{
					DateString = input;
					FoundDate = true;
					// The date numbers are taken from the first Date line, so a later Date line in
					// the same message does not change the file time.
					GetDateStringToInts (DateString, ref intMon, ref intDay, ref intYr, ref intHr, ref intMin, ref intSec);
				}
				
				// A "From - " line marks the start of the next message. Everything written so far
				// belongs to the message before it, and the separator line itself is not copied
				// into any file. An empty part, as before a mailbox's first separator, is deleted
				// rather than archived.
				if ( input.StartsWith("From - "))
				{
					
					if (! QuietMode )
						DoLogActivity ("Completed Message :" + SubjectString  + "...");
					
					sw.Flush();
					sw.Close();

					// Example: a 200-character subject line keeps its first 150 characters before
					// "_" and the Date line are added.
					if ( SubjectString.Length > 150)
						SubjectString = SubjectString.Substring(0,150);

					thisFileName = SubjectString+"_"+DateString;
					FixPathString(ref thisFileName);
					// If an .eml of the same name already exists, the new copy is deleted. Reruns
					// therefore add no duplicates, but two messages with equal subject and date
					// keep only the first.
					if ( System.IO.File.Exists(OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml" ) || new System.IO.FileInfo(TempFileName).Length == 0 )
						System.IO.File.Delete(TempFileName);
					else
					{
						if ( System.IO.File.Exists(TempFileName))
							System.IO.File.Move(TempFileName, OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml");

						if ( System.IO.File.Exists(OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml") )
							System.IO.File.SetLastWriteTime(OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml", new System.DateTime(intYr,intMon,intDay, intHr, intMin , intSec  ) );
						else
							if ( ! QuietMode )
								MessageBox.Show ("Warning! did not sucessfully move!" );

					
					}

					// The writer was closed above, so a new temp file and writer are opened and
					// all header state is reset for the next message.
					TempFileName = System.IO.Path.GetTempFileName();
					fs = new FileStream( TempFileName, FileMode.OpenOrCreate, FileAccess.Write);
					sw = new StreamWriter(fs, latin1);
					
					FoundSubject = false;
					FoundDate = false;
					SubjectString = "(no subject)";
					DateString = "(no date)";
					intYr = 1999; intMon = 12; intDay = 31;
					intHr = 23; intMin = 59; intSec = 59;
				}
				else
					sw.WriteLine (input);

			}

			sr.Close();


			// The last message has no separator after it, so it is saved here.
			sw.Flush();
			sw.Close();	

			if ( SubjectString.Length > 150)
				SubjectString = SubjectString.Substring(0,150);

			thisFileName = SubjectString+"_"+DateString;
			FixPathString(ref thisFileName);
			// Unlike the loop, this step has no empty-size check. An empty mailbox file yields an
			// empty file named "_no_subject___no_date_.eml" unless that name already exists.
			if ( System.IO.File.Exists(OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml" ))
				System.IO.File.Delete(TempFileName);
			else
			{
				System.IO.File.Move(TempFileName, OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml");
				System.IO.File.SetLastWriteTime(OutputFolder+thisOffsetPath+thisFile+System.IO.Path.DirectorySeparatorChar+thisFileName+".eml", new System.DateTime(intYr,intMon,intDay, intHr, intMin , intSec  ) );
			}

			// Stamping the folder with the finish time is what the modified-since test compares
			// against on the next run.
			od = System.DateTime.Now;
			System.IO.Directory.SetCreationTime(OutputFolder+thisOffsetPath+thisFile, od);
			System.IO.Directory.SetLastWriteTime(OutputFolder+thisOffsetPath+thisFile, od);
		}



		private void button1_Click(object sender, System.EventArgs e)
		{
			DoIt();
			if ( ! QuietMode )
				DoLogActivity ("Done.");
		}

		/// <summary>
		/// The output folder is resolved first, because DoLogActivity writes the log file under
		/// OutputFolder. The process is set to Idle priority for the traversal and is not set back.
		/// </summary>
		private void DoIt()
		{
			if (! QuietMode )
				this.Cursor = Cursors.WaitCursor;

			if (! QuietMode )
				listBox1.Items.Clear();

			GetOutPutLocation (ref OutputFolder);
			DoLogActivity ("Output Folder : " + OutputFolder);

			DoLogActivity ("started : " + DateTime.Now);
			GetInputLocation (ref InputFolder);
			DoLogActivity ("Input Folder : " + InputFolder);

			System.IO.DirectoryInfo di = new DirectoryInfo(InputFolder);
			Process p = Process.GetCurrentProcess();
			p.PriorityClass = ProcessPriorityClass.Idle;
			TraverseFolder (di);

			if (! QuietMode )
				this.Cursor = Cursors.Default;

			DoLogActivity ("completed : " + DateTime.Now);
		}

		private void OutLocation1_TextChanged(object sender, System.EventArgs e)
		{
		
		}

		private void InputLocation1_TextChanged(object sender, System.EventArgs e)
		{
		
		}


		/// <summary>
		/// Reads a product code from a fixed registry key and compares it with a fixed string. On
		/// any mismatch or a missing key it shows a message and returns false.
		/// </summary>
		private bool CheckForDotNetInstalled()
		{
			Microsoft.Win32.RegistryKey hkeyLocalMachine = Microsoft.Win32.Registry.LocalMachine;
			hkeyLocalMachine = hkeyLocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\Full\\v1.0.3705\\1033");
			Object oUseNDP10 = null;
			if (hkeyLocalMachine != null)  
				oUseNDP10 = hkeyLocalMachine.GetValue("ProductCode");  

			if (oUseNDP10 != null && oUseNDP10.ToString() == "{B43357AA-3A6D-4D94-B56E-43C44D09E548}")
				return true;
			else
			{
				MessageBox.Show("You Must Install The .Net FrameWork to Run This Program"); 
				return false;
			}
		}

		/// <summary>
		/// Disposes the form, asks the application to exit, then kills the current process
		/// outright.
		/// </summary>
		private void dieNow()
		{
			Dispose();
			Application.Exit();
			System.Diagnostics.Process.GetCurrentProcess().Kill();  
		}

		/// <summary>
		/// Options are reset, then each argument is matched by prefix. With PlusMode false, only
		/// -QuietMode takes effect.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			OutputFolder = "c:\\ThunderStor\\";
			QuietMode = false;
			ForceAll = false;
			LogToFile = false;

			string[] arguments = Environment.GetCommandLineArgs();
			for (int i = 0; i < arguments.Length; i++) 
			{
				if ( arguments[i].StartsWith("-QuietMode"))
				{
					QuietMode = true;
					DoLogActivity ("Quiet Mode : On");
				}
				else if ( arguments[i].StartsWith("-ForceAll")  && PlusMode)
				{
					ForceAll = true;
					DoLogActivity ("Force All : On");
				}
				else if ( arguments[i].StartsWith("-LogToFile")  && PlusMode)
				{
					LogToFile = true;
					DoLogActivity ("Log To File : On");
				}
				else if ( arguments[i].StartsWith("-OutPath=")  && PlusMode)
				{
					// Example: "-OutPath=D:\Arc\" gives "D:\Arc\". The form closes if that folder
					// does not exist.
					OutputFolder = arguments[i].Substring(9, arguments[i].Length - 9);
					DoLogActivity ("OutputFolder From Command Line : " + OutputFolder);
					if ( ! System.IO.Directory.Exists(OutputFolder)   )
						Close();
				}
				else if ( arguments[i].StartsWith("-InputFolder=")  && PlusMode)
				{
					// Length - 14 drops the final character of the value, as well as the
					// 13-character prefix, before a directory separator is appended.
					InputFolder = arguments[i].Substring(13, arguments[i].Length - 14) + System.IO.Path.DirectorySeparatorChar;
					DoLogActivity ("InputFolder From Command Line : " + InputFolder);
					if ( ! System.IO.Directory.Exists(InputFolder)   )
						Close();
				}
			}
			
			// In quiet mode the whole archive run happens inside Load, before the form is shown,
			// and the form is then closed.
			if (QuietMode)
			{
				DoIt();
				Close();
			}

			if ( PlusMode )
			{
				Text = "ThunderStor Version " + Version + " - Plus Mode ";
				button2.Enabled = true;
				button4.Enabled = true;
				checkBox1.Enabled = true;
				if ( LogToFile)
					checkBox1.Checked = true;
				else
					checkBox1.Checked = false;

				DoLogActivity ("ThunderStor Version " + Version + " - Plus Mode ");
			}
			else
			{
				Text = "ThunderStor Version " + Version + " - Simple Mode ";
				DoLogActivity ("ThunderStor Version " + Version + " - Simple Mode ");
			}
		}

		private void listBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Clears the current line buffer and shows the exception's type, message and stack trace.
		/// The button the user picks is ignored.
		/// </summary>
		private void DisplayError(Exception ex)
		{
			input = null;
			MessageBox.Show(ex.GetType() + "\n\n" + ex.Message + "\n\n" + ex.StackTrace, "Error",
				MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);

		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			string path;
			BrowseForFolderClass b = new BrowseForFolderClass();
			path = b.BrowseForFolder("Please Select a Folder for your ThunderStor Output");

			// An empty result leaves the text box unchanged.
			if(path.Length > 0)
				OutLocation1.Text = path;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("http://thunderstor.example/"); 
		}

		/// <summary>
		/// LogToFile is read by each DoLogActivity call, so the change applies to the next log
		/// line.
		/// </summary>
		private void checkBox1_CheckedChanged(object sender, System.EventArgs e)
		{
			if ( checkBox1.Checked  )
				LogToFile = true;
			else
				LogToFile = false;
		}

		private void button4_Click(object sender, System.EventArgs e)
		{
			string path;
			BrowseForFolderClass b = new BrowseForFolderClass();
			path = b.BrowseForFolder("Please Select the Folder of your ThunderBird Mail Files");

			if(path.Length > 0)
				InputLocation1.Text = path;		
		}

		/// <summary>
		/// Read by TraverseFolder: when false, files named Inbox are skipped.
		/// </summary>
		private void checkBox2_CheckedChanged(object sender, System.EventArgs e)
		{
			if ( checkBox2.Checked  )
				IncludeInBox = true;
			else
				IncludeInBox = false;		
		}

		/// <summary>
		/// Read by TraverseFolder: when false, files named Trash are skipped.
		/// </summary>
		private void checkBox3_CheckedChanged(object sender, System.EventArgs e)
		{
			if ( checkBox3.Checked  )
				IncludeTrash = true;
			else
				IncludeTrash = false;		
		}

		/// <summary>
		/// Abort ends the application, while Retry or Ignore leave it running. If the dialog itself
		/// throws, a plain fatal-error box is tried, and the finally block exits the application
		/// even if that box fails too.
		/// </summary>
		internal class ThreadExceptionHandler
		{
			public void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
			{
				try
				{

					DialogResult result = ShowThreadExceptionDialog(e.Exception);
					if (result == DialogResult.Abort)
						Application.Exit();
				}
				catch
				{
					try
					{
						MessageBox.Show("Fatal Error", "Fatal Error",
							MessageBoxButtons.OK, MessageBoxIcon.Stop);
					}
					finally
					{
						Application.Exit();
					}
				}
			}

			private DialogResult ShowThreadExceptionDialog(Exception ex)
			{
				string errorMsg = "Unhandled Exception:\n\n"
					+ ex.Message + "\n\n"
					+ ex.GetType() + "\n\nStack Trace:\n" + ex.StackTrace;
				return MessageBox.Show(errorMsg, "Application Error",
					MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
			}
		}
	}
}
