/*
 * Assembles an OOXML package as loose files under a working folder and zips that folder on save.
 * CreatePart maps each path to a file below Folder, creates its directory, and adds an Override to
 * [Content_Types].xml unless the extension and type match one of the two Default entries that file
 * is seeded with. AppendRelationship reloads and rewrites a _rels file on each call. It takes Ids
 * from one counter per package, so they do not repeat across rels files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ionic.Zip;
using Ionic.Zlib;

namespace ZenleMex.ImportExport.OOXML
{
	public class Package
	{
		/// <summary>
		/// Uses a new GUID-named folder under the temp path; directories below it are made only as
		/// parts and rels files are created.
		/// </summary>
		public Package() : this(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()))
		{
		}

		public CompressionLevel Compression { get; set; } = CompressionLevel.Level1;

		/// <summary>
		/// Keys use the default ordinal comparer, so "/xl/a.xml" and "xl/a.xml" count as different
		/// parts.
		/// </summary>
		private readonly Dictionary<string, PackagePart> _parts = new Dictionary<string, PackagePart>();
		/// <summary>
		/// Shared by every rels file of the package: if a package relationship takes Rel1, a part's
		/// next relationship gets Rel2.
		/// </summary>
		private int _relId = 1;
		protected readonly string Folder;

		public Package(string folder)
		{
			Folder = folder;
		}

		public PackagePart CreatePart(string path, string contentType)
		{
			// A repeated path returns the existing part and ignores the new content type, so no
			// second Override is written.
			if (PartExists(path)) return GetPart(path);
			var ext = Path.GetExtension(path);
			var dontUpdate = string.Compare(ext, ".rels", StringComparison.OrdinalIgnoreCase) == 0 &&
			                 string.Compare(contentType, "application/vnd.openxmlformats-package.relationships+xml",
				                 StringComparison.OrdinalIgnoreCase) == 0
			                 || string.Compare(ext, ".xml", StringComparison.OrdinalIgnoreCase) == 0 &&
			                 string.Compare(contentType,
				                 "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
				                 StringComparison.OrdinalIgnoreCase) == 0;
			if (!dontUpdate) UpdateContentTypes(path, contentType);
			// A leading slash is dropped because Path.Combine would otherwise treat the path as
			// rooted and discard Folder.
			var part = new PackagePart(Path.Combine(Folder, path[0] == '/' ? path.Substring(1) : path), this);
			_parts.Add(path, part);
			CreatePath(part.FilePath);
			return part;
		}

		public string CreateRelationship(string target, string type)
		{
			var path = Path.Combine(Folder, "_rels/.rels");
			return AppendRelationship(path, target, type);
		}

		public bool PartExists(string path)
		{
			return _parts.ContainsKey(path);
		}

		public PackagePart GetPart(string path)
		{
			return _parts.TryGetValue(path, out PackagePart part) ? part : null;
		}

		public virtual void Save(Stream outputStream)
		{
			using (var ms = new MemoryStream())
			{
				using ( var zip = new ZipFile()) {
					zip.CompressionLevel = Compression;
					zip.ParallelDeflateThreshold = -1;
					// The folder's contents become the zip root, so [Content_Types].xml and _rels
					// sit at the top of the archive.
					zip.AddDirectory(Folder);
	
					zip.Save(ms);
				}
				// The archive is built fully in memory; rewinding is needed or CopyTo would copy
				// nothing.
				ms.Seek(0, SeekOrigin.Begin);
				ms.CopyTo(outputStream);
			}
		}

		public void Save(string outputPath)
		{
			using (var fs = File.Open(outputPath, FileMode.Create))
			{
				Save(fs);
			}
		}

		internal string AppendRelationship(string filePath, string target, string type)
		{
			CreatePath(filePath);
			var exists = File.Exists(filePath);
			string id = null;
			XDocument xd;
			using (var stream = File.Open(filePath, exists ? FileMode.Open : FileMode.Create,
				exists ? FileAccess.ReadWrite : FileAccess.Write))
			using (var writer = XmlWriter.Create(stream))
			{
				xd = exists
					? XDocument.Load(stream)
					: new XDocument(new XElement(Constants.RelationshipPackageXNamespace + "Relationships"));
				var w = xd.Descendants()
					.FirstOrDefault(d => d.Name.Equals(Constants.RelationshipPackageXNamespace + "Relationships"));
				// If an existing file lacks a Relationships element, nothing is added, no Id is
				// consumed and null is returned.
				if (w != null)
				{
					id = $"Rel{_relId++}";
					w.Add(new XElement(Constants.RelationshipPackageXNamespace + "Relationship",
						new XAttribute("Type", type),
						new XAttribute("Target", target),
						new XAttribute("Id", id)));
				}

				// Loading leaves the position at the end; truncating first keeps the rewritten
				// document from being appended after the old one.
				if (exists) stream.SetLength(0);
				xd.WriteTo(writer);
			}

			return id;
		}

		private void UpdateContentTypes(string path, string contenType)
		{
			var filePath = Path.Combine(Folder, "[Content_Types].xml");
			var exists = File.Exists(filePath);
			using (var stream = File.Open(filePath, exists ? FileMode.Open : FileMode.Create,
				exists ? FileAccess.ReadWrite : FileAccess.Write))
			using (var writer = XmlWriter.Create(stream))
			{
				// A new file is seeded with Default entries for xml and rels, the same two cases
				// CreatePart skips.
				var xd =
					exists
						? XDocument.Load(stream)
						: new XDocument(
							new XElement(Constants.ContentTypesNamespace + "Types",
								new XElement(Constants.ContentTypesNamespace + "Default",
									new XAttribute("Extension", "xml"),
									new XAttribute("ContentType",
										"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
								new XElement(Constants.ContentTypesNamespace + "Default",
									new XAttribute("Extension", "rels"),
									new XAttribute("ContentType",
										"application/vnd.openxmlformats-package.relationships+xml"))));
				var w = xd.Descendants()
					.FirstOrDefault(d => d.Name.Equals(Constants.ContentTypesNamespace + "Types"));
				if (w != null)
					w.Add(new XElement(Constants.ContentTypesNamespace + "Override", new XAttribute("PartName", path),
						new XAttribute("ContentType", contenType)));
				if (exists) stream.SetLength(0);
				xd.WriteTo(writer);
			}
		}

		private static void CreatePath(string path)
		{
			var dir = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
		}
	}

	public class PackagePart
	{
		internal PackagePart(string filePath, Package package)
		{
			FilePath = filePath;
			Package = package;
		}

		public Package Package { get; private set; }

		public string FilePath { get; private set; }

		public Stream GetStream(FileMode mode, FileAccess access)
		{
			return File.Open(FilePath, mode, access);
		}

		/// <summary>
		/// For Folder/xl/workbook.xml the rels file is Folder/xl/_rels/workbook.xml.rels; the
		/// target is stored as given.
		/// </summary>
		public string CreateRelationship(string target, string type)
		{
			var dir = Path.GetDirectoryName(FilePath);
			if (dir == null) throw new ArgumentException("Invalid file path");
			var path = Path.Combine(dir, $"_rels/{Path.GetFileName(FilePath)}.rels");
			return Package.AppendRelationship(path, target, type);
		}
	}
}
