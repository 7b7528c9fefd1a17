/*
 * Writes debug lines to a file and to the console; WriteLog and Close carry Conditional("DEBUG"),
 * so calls to them vanish outside DEBUG builds, while the constructor still creates or overwrites
 * the file.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// A simple conditional compilation file logger toolkit.
	/// </summary>
	internal class Logger
	{
		private FileInfo file;
		private StreamWriter sw;
		private string newline = "\r\n";
		
		public Logger(string fileName)
		{
		    file = new FileInfo(fileName);
		    sw = file.CreateText();
		}
		
		[Conditional("DEBUG")]
		public void WriteLog(string buffer)
		{
		    sw.Write(buffer + newline);
		    Console.WriteLine(buffer + newline);
		}
		
		[Conditional("DEBUG")]
		public void Close()
		{
		    sw.Close();
		}
	}
}
