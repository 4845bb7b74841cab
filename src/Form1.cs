using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using WMEncoderLib;
using System.IO;

namespace ConvertImagesToMovie
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		WMEncoder glbEncoder = new WMEncoder();
		IWMEncSourceGroupCollection SrcGrpColl = null; 
		private int currentFileProcessed = 0;
		private int totalFiles = 0;
		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		private bool finished = true;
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
			this.components = new System.ComponentModel.Container();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Enabled = false;
			this.Name = "Form1";
			this.Opacity = 0;
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);

		}
		#endregion

		public static string profileName = System.Environment.CurrentDirectory + @"\imageencoder4.wme";
		public static string picture_source = System.Environment.CurrentDirectory + @"\clock_02.jpg";
		public static string movie_dest = System.Environment.CurrentDirectory + @"\dest.avi";
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args) 
		{
			// An empty argument keeps the default path beside the working directory.
			if(args.Length > 0 && !"".Equals(args[0]))
				picture_source = args[0];
			if(args.Length > 1 && !"".Equals(args[1]))
				movie_dest = args[1];	
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{	
			this.Visible = false;
			EncodeFromConsole();
			this.Visible = false;		
		}

		private FileInfo[] getFiles(string sourceImageName){
			FileInfo fi = new FileInfo(sourceImageName); 			
			// Throws when the name has no underscore; the outer catch then reports it. For
			// "clock_02.jpg" the prefix is "clock", so every "clock*.jpg" in that folder is
			// matched, sorted by name.
			string fn = fi.Name.Substring(0, fi.Name.LastIndexOf("_")); 		
      
			DirectoryInfo di = fi.Directory;			
			FileInfo[] fis = di.GetFiles(fn + "*" + fi.Extension); 			
			Array.Sort(fis, (a, b) => String.CompareOrdinal(a.Name, b.Name));
            
			return fis;		
		}  

		public IWMEncProfile getProfileFromFile()
		{

			WMEncProfile2 prof = new WMEncProfile2Class();
			try{
				prof.LoadFromFile("C:\\Program Files\\Windows Media Components\\Encoder\\Profiles\\scmeda.prx");	
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return null;
			}
			return prof;
		}
		
		public IWMEncProfile getProfile()
		{ 
			IWMEncProfileCollection profileColl;
			IWMEncProfile prof = null; 
			profileColl = glbEncoder.ProfileCollection; 
			int i;
			// When no profile matches, the last one looked at is returned, and null when the
			// collection is empty.
			for (i = 0; i <= profileColl.Count - 1; i++) 
			{ 
				prof = profileColl.Item(i); 
				// Check against desired name 
				if (prof.Name == "Multiple bit rates video (CBR)") 
				{ 
					break; 
				}				 
			} 
			return prof; 

		}// getProfile

		public IWMEncProfile getProfileByTrick()
		{
			// Loading the .wme file fills the source group collection, so this must run after
			// SrcGrpColl is assigned. Its first group is removed once its profile is copied, which
			// leaves only the image groups at indexes 0 to totalFiles-1 for the tick handler.
			glbEncoder.Load(profileName);			
			IWMEncSourceGroup SrcGrpSubTemp = SrcGrpColl.Item(0);
			IWMEncProfile profileReturn = SrcGrpSubTemp.Profile; 
			SrcGrpColl.Remove(SrcGrpSubTemp);			
			return profileReturn;
		}// getProfileByTrick
		
		private bool encodeFile(string sourceImageName, string destinationFileName)
		{
			try
			{
				FileInfo[] fis   = getFiles(sourceImageName);
				totalFiles = fis.Length;
				IWMEncProfile profile = null;
				SrcGrpColl =glbEncoder.SourceGroupCollection;
				profile = getProfileByTrick(); 
                
				IWMEncSourceGroup2 SrcGrpSubTemp=null;
				for(int i = 0; i < fis.Length; i++)
				{
					SrcGrpSubTemp = (IWMEncSourceGroup2)(SrcGrpColl.Add("ImageFileSource_" + i)); 
					SrcGrpSubTemp.Profile = profile; 
                    
					IWMEncVideoSource2 vidSource; 
					vidSource = (IWMEncVideoSource2)SrcGrpSubTemp.AddSource(WMENC_SOURCE_TYPE.WMENC_VIDEO);
					vidSource.SetInput(fis[i].FullName, "", ""); 
				}
				
				glbEncoder.File.LocalFileName = destinationFileName;
				try
				{
					glbEncoder.PrepareToEncode(true); 
				}
				catch(Exception e)
				{
					Console.Error.WriteLine(e.Message);
					return false;
				}
				

				try
				{
					// The timer is started before finished is cleared and before the encoder
					// starts. If Start throws, both are undone, so the app exits at once.
					timer1.Start();
					finished = false;
					glbEncoder.Start();
					Console.WriteLine("Started making File ");
				}
				catch(Exception e)
				{
					Console.Error.WriteLine(e.Message);
					timer1.Stop();
					finished = true;
					return false;
				}
				return true; 
			}
            catch(Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
			}
			return false;
		}

		public void EncodeFromConsole()
		{				
			encodeFile(picture_source,movie_dest);            

			// Blocks Form1_Load in a DoEvents loop so timer1 ticks still run; the loop ends only
			// when stopEncoder sets finished. If encodeFile fails, finished stays true and the
			// app exits at once.
			while(!finished)
				Application.DoEvents();
			Console.WriteLine("Finished making File ");
			Application.Exit();
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			// One tick per second, so each queued image is the active source for about a second.
			// After the last one, the next tick stops the encoder; with N images, stopping comes
			// on tick N+1.
			if(currentFileProcessed < totalFiles){
				if(SrcGrpColl.Item(currentFileProcessed) != null){
					IWMEncSourceGroup iWMEncSourceGroup = SrcGrpColl.Item(currentFileProcessed);
					if(iWMEncSourceGroup.Name.StartsWith("ImageFileSource")) 
						glbEncoder.SourceGroupCollection.Active = iWMEncSourceGroup; 
				}
			}else stopEncoder();		
			currentFileProcessed ++; 		
		}

		private void stopEncoder()
		{
			glbEncoder.Stop();
			timer1.Stop(); 
			finished   = true;     
		}
	}
}
