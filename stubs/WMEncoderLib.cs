// Stand-in for the Windows Media Encoder automation library (WMEncoderLib), which can't be had
// here: only the members that Form1 calls. It keeps how long each source group is active while
// the encoder runs, and on Stop hands the encoding of those images to Debian's ffmpeg.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace WMEncoderLib
{
	public enum WMENC_SOURCE_TYPE
	{
		WMENC_VIDEO
	}

	public interface IWMEncProfile
	{
		string Name { get; }
	}

	public interface WMEncProfile2 : IWMEncProfile
	{
		void LoadFromFile(string fileName);
	}

	// A profile file holds one <Profile Name="..." />, as a source group of a session file does.
	public class WMEncProfile2Class : WMEncProfile2
	{
		public string Name { get; set; }

		public void LoadFromFile(string fileName)
		{
			Name = (string)XElement.Load(fileName).Attribute("Name");
		}
	}

	public interface IWMEncProfileCollection
	{
		int Count { get; }
		IWMEncProfile Item(int index);
	}

	class ProfileCollection : List<IWMEncProfile>, IWMEncProfileCollection
	{
		public IWMEncProfile Item(int index)
		{
			return this[index];
		}
	}

	public interface IWMEncVideoSource2
	{
		void SetInput(string input, string scheme, string stream);
	}

	public interface IWMEncSourceGroup
	{
		string Name { get; }
		IWMEncProfile Profile { get; set; }
	}

	public interface IWMEncSourceGroup2 : IWMEncSourceGroup
	{
		IWMEncVideoSource2 AddSource(WMENC_SOURCE_TYPE type);
	}

	// A group holds one video source, the image it shows, so it is its own source.
	class SourceGroup : IWMEncSourceGroup2, IWMEncVideoSource2
	{
		public string Name { get; set; }
		public IWMEncProfile Profile { get; set; }
		public string Input;

		public IWMEncVideoSource2 AddSource(WMENC_SOURCE_TYPE type)
		{
			return this;
		}

		public void SetInput(string input, string scheme, string stream)
		{
			Input = input;
		}
	}

	public interface IWMEncSourceGroupCollection
	{
		IWMEncSourceGroup Item(int index);
		IWMEncSourceGroup Add(string name);
		void Remove(IWMEncSourceGroup group);
		IWMEncSourceGroup Active { get; set; }
	}

	class SourceGroupCollection : List<IWMEncSourceGroup>, IWMEncSourceGroupCollection
	{
		IWMEncSourceGroup active;
		public Stopwatch Clock = new Stopwatch();
		// Each stretch: the group that was active and for how many seconds.
		public List<KeyValuePair<SourceGroup, double>> Stretches = new List<KeyValuePair<SourceGroup, double>>();

		public IWMEncSourceGroup Item(int index)
		{
			return this[index];
		}

		public IWMEncSourceGroup Add(string name)
		{
			SourceGroup group = new SourceGroup();
			group.Name = name;
			Add(group);
			return group;
		}

		void IWMEncSourceGroupCollection.Remove(IWMEncSourceGroup group)
		{
			Remove(group);
		}

		public IWMEncSourceGroup Active
		{
			get
			{
				return active != null ? active : this[0];
			}
			set
			{
				if(Clock.IsRunning)
					CloseStretch();
				active = value;
			}
		}

		public void CloseStretch()
		{
			Stretches.Add(new KeyValuePair<SourceGroup, double>((SourceGroup)Active, Clock.Elapsed.TotalSeconds));
			Clock.Restart();
		}
	}

	public class WMEncoderFile
	{
		public string LocalFileName;
	}

	public class WMEncoder
	{
		ProfileCollection profiles = new ProfileCollection();
		SourceGroupCollection groups = new SourceGroupCollection();
		public WMEncoderFile File = new WMEncoderFile();

		public IWMEncProfileCollection ProfileCollection
		{
			get { return profiles; }
		}

		public IWMEncSourceGroupCollection SourceGroupCollection
		{
			get { return groups; }
		}

		// A session file lists its source groups, each with the profile it encodes with.
		public void Load(string fileName)
		{
			foreach(XElement element in XElement.Load(fileName).Elements("SourceGroup"))
			{
				IWMEncSourceGroup group = groups.Add((string)element.Attribute("Name"));
				WMEncProfile2Class profile = new WMEncProfile2Class();
				profile.Name = (string)element.Element("Profile").Attribute("Name");
				group.Profile = profile;
				profiles.Add(profile);
			}
		}

		public void PrepareToEncode(bool prepare)
		{
			if(groups.Count == 0)
				throw new InvalidOperationException("No source group to encode");
			System.IO.File.Create(File.LocalFileName).Dispose();
		}

		public void Start()
		{
			groups.Clock.Start();
		}

		public void Stop()
		{
			groups.CloseStretch();
			groups.Clock.Stop();
			// ffmpeg's concat demuxer drops the last entry's duration unless its file is listed again.
			string list = Path.GetTempFileName();
			string last = "";
			using(StreamWriter writer = new StreamWriter(list))
			{
				foreach(KeyValuePair<SourceGroup, double> stretch in groups.Stretches)
				{
					last = "file '" + stretch.Key.Input.Replace('\\', '/') + "'";
					writer.WriteLine(last);
					writer.WriteLine("duration " + stretch.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				writer.WriteLine(last);
			}
			Process.Start("ffmpeg", "-loglevel error -y -f concat -safe 0 -i \"" + list + "\" -pix_fmt yuv420p \""
				+ File.LocalFileName.Replace('\\', '/') + "\"").WaitForExit();
			System.IO.File.Delete(list);
		}
	}
}
