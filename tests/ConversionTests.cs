/*
 * Runs the built program under mono on small single-colour images that ffmpeg makes in a fresh
 * temporary folder, then checks its console output and the movie it leaves. One test decodes the
 * movie back to colours to check that sibling images appear in name order. The other checks that a
 * failed run writes to standard error, skips the start message and leaves no movie.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConvertImagesToMovie.Tests
{
	// Runs the built program as a user does: from its output folder, under mono, on images made here.
	public class ConversionTests
	{
		static readonly string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
			"../../../../src/bin/Debug/net48/ConvertImagesToMovie.exe"));
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder and images.
		/// </summary>
		readonly string folder = Directory.CreateTempSubdirectory().FullName;

		static Process Start(string fileName, string arguments, string directory)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.WorkingDirectory = directory;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.Environment["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		void MakeImage(string name, string colour)
		{
			Start("ffmpeg", "-loglevel error -f lavfi -i color=" + colour + ":s=64x48 -frames:v 1 " + name, folder).WaitForExit();
		}

		(string output, string error) Convert(string image, string movie)
		{
			Process process = Start("mono", "\"" + exe + "\" \"" + Path.Combine(folder, image) + "\" \""
				+ Path.Combine(folder, movie) + "\"", Path.GetDirectoryName(exe));
			// Standard error is read in the background while standard output is read to the end,
			// so neither pipe can fill and stall the child.
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(60000));
			return (output, error.Result);
		}

		[Fact]
		public void ConvertsEachImageInNameOrder()
		{
			MakeImage("clock_03.jpg", "blue");
			MakeImage("clock_01.jpg", "red");
			MakeImage("clock_02.jpg", "lime");

			var run = Convert("clock_02.jpg", "movie.avi");

			Assert.Contains("Started making File", run.output);
			Assert.Contains("Finished making File", run.output);
			MemoryStream pixels = new MemoryStream();
			// fps=4 samples four frames a second, and scale=1:1 shrinks each frame to one pixel,
			// so each frame yields three bytes.
			Process frames = Start("ffmpeg", "-loglevel error -i movie.avi -vf fps=4,scale=1:1 -f rawvideo -pix_fmt rgb24 -", folder);
			frames.StandardOutput.BaseStream.CopyTo(pixels);
			// The strongest channel of each frame, 0 red, 1 green, 2 blue, once for each run of frames.
			byte[] rgb = pixels.ToArray();
			List<int> shown = new List<int>();
			for(int i = 0; i < rgb.Length; i += 3)
			{
				// Subtracting i turns the position of the largest of the frame's three bytes into
				// 0, 1 or 2; on a tie, the first channel wins.
				int channel = Array.IndexOf(rgb, Math.Max(rgb[i], Math.Max(rgb[i + 1], rgb[i + 2])), i, 3) - i;
				if(shown.Count == 0 || shown[shown.Count - 1] != channel)
					shown.Add(channel);
			}
			// Red, lime, blue follows the names clock_01 to clock_03, not the order they were made
			// in or the image passed in.
			Assert.Equal(new[] { 0, 1, 2 }, shown);
		}

		/// <summary>
		/// The first case names an image that doesn't exist; the second, a movie in a folder that
		/// doesn't exist.
		/// </summary>
		[Theory]
		[InlineData("clock.jpg", "movie.avi")]
		[InlineData("clock_01.jpg", "missing/movie.avi")]
		public void ReportsAFailedRunAndEndsWithNoMovie(string image, string movie)
		{
			MakeImage("clock_01.jpg", "red");

			var run = Convert(image, movie);

			Assert.NotEqual("", run.error.Trim());
			Assert.DoesNotContain("Started making File", run.output);
			Assert.Contains("Finished making File", run.output);
			Assert.False(File.Exists(Path.Combine(folder, movie)));
		}
	}
}
