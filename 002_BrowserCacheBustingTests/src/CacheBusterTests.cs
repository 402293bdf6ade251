/*
 * Runs CacheBuster end to end on small sites that each test writes under its own temp folder. Each
 * test builds command-line arguments that point at the site, then checks the hashed asset copies,
 * the rewritten references and the printed counts. Run gives the static Output a fresh sink and
 * validates the arguments before calling Go, so its result holds only that run's messages. Hashed
 * finds a hashed copy by its base name followed by "_MD5HASH_". xUnit builds a new instance for
 * each test, so every test gets a new root, and Dispose removes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrowserCacheBustingUtilities;
using Xunit;

// CacheBuster keeps its settings in static members, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrowserCacheBustingTests
{
	/// <summary>
	/// Drives CacheBuster as Program.Main does, on small sites written into a temp folder.
	/// </summary>
	public class CacheBusterTests : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no dashes. The folder is not created here; the
		/// first Write creates it.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), "cachebust" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// Tests that never write a file leave the root uncreated, hence the check before the
			// recursive delete.
			if (Directory.Exists(_root))
				Directory.Delete(_root, true);
		}

		private void Write(string relativePath, string content)
		{
			var path = Folder(relativePath);
			// Creating the parent folders first lets nested paths such as "sub/page.html" or
			// "js/vendor/lib.js" be written in one call.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
		}

		private string Read(string relativePath)
		{
			return File.ReadAllText(Folder(relativePath));
		}

		private string Folder(string relativePath)
		{
			// An empty relative path gives the root itself, which Hashed("", "site") relies on.
			return Path.Combine(_root, relativePath);
		}

		/// <summary>
		/// The name of the only hashed copy in a folder that starts with the given base name, or
		/// null when there is none.
		/// </summary>
		private string Hashed(string folder, string baseName)
		{
			// For base name "site" this matches "site_MD5HASH_<hash>.css". SingleOrDefault throws
			// when two copies share a base name, so such a case fails the test instead of picking
			// one.
			return Directory.GetFiles(Folder(folder), baseName + "_MD5HASH_*").Select(Path.GetFileName).SingleOrDefault();
		}

		/// <summary>
		/// Validates the arguments, then runs Go, as Program.Main does; returns what was written.
		/// </summary>
		private string Run(params string[] arguments)
		{
			// A new sink per call keeps the messages of a second Run in the same test apart from
			// the first.
			var output = new StringBuilderOutput();
			CacheBuster.Output = output;
			// Asserting an empty error list makes a bad argument set fail here, before Go runs.
			Assert.Empty(CacheBuster.ProcessCommandLineArguments(arguments));
			CacheBuster.Go();
			return output.Data.ToString();
		}

		private string[] SiteArguments(params string[] more)
		{
			// Only the css, js and img folders the test actually created are listed. A missing
			// folder in -afp: is reported as an error, as the argument test shows.
			var assetFolders = string.Join(",", new[] { "css", "js", "img" }.Select(Folder).Where(Directory.Exists));
			// The source root and the source path are both the temp root, so every page in the
			// site is a source file.
			return new[] { "-afp:" + assetFolders, "-srfp:" + _root, "-sfp:" + _root }.Concat(more).ToArray();
		}

		[Fact]
		public void HelpListsTheSwitches()
		{
			var help = CacheBuster.GetConsoleArguments();
			// Only a few fixed lines of the usage text are checked, not the whole text.
			Assert.Contains("-afef:swf,fla", help);
			Assert.Contains("-d:     0 = Keep old asset file versions (DEFAULT)", help);
			Assert.Contains("1 = Delete old asset file versions", help);
		}

		[Fact]
		public void EveryArgumentProblemIsReportedAndNothingRuns()
		{
			var missing = Folder("missing");
			// Only -afp: is given, and it names a missing folder. The expected order is the two
			// missing-switch errors first, then the path error, whose path ends with a directory
			// separator.
			var errors = CacheBuster.ProcessCommandLineArguments(new[] { "-afp:" + missing });
			Assert.Equal(new[]
				{
					"You must specify a source root path using the -srfp: argument.",
					"You must specify at least one source file path using the -sfp: argument.",
					string.Format("The file path '{0}{1}' used for command line argument -afp: does not exist.", missing, Path.DirectorySeparatorChar)
				}, errors);

			var output = new StringBuilderOutput();
			CacheBuster.Output = output;
			// Go is called after validation failed; it is expected to print just the errors, one
			// per line, and nothing else.
			CacheBuster.Go();
			Assert.Equal(string.Join(Environment.NewLine, errors) + Environment.NewLine, output.Data.ToString());
		}

		[Fact]
		public void CacheBustCopiesAssetsToHashedNamesAndRewritesReferences()
		{
			Write("css/site.css", "body{background:url(../img/a.png)}");
			Write("img/a.png", "png");
			Write("js/app.js", "app");
			// The page mixes a relative reference, a site-rooted one, a ~-rooted one with a query
			// string, one on the host passed by -i:, and an image. Each of them is expected to be
			// rewritten, and the query string kept.
			Write("index.html", "<link href=\"css/site.css\"><script src=\"/js/app.js\"></script><script src=\"~/js/app.js?v=1\"></script><script src=\"http://cdn.example.com/js/app.js\"></script><img src=\"img/a.png\">");
			Write("sub/page.html", "<script src=\"../js/app.js\"></script>");
			// A file with no extension still gets a hashed copy, as the NotNull check below
			// asserts.
			Write("js/LICENSE", "mit");

			var output = Run(SiteArguments("-i:cdn.example.com"));

			var css = Hashed("css", "site");
			// The expected hash is the lowercase hex MD5 of the UTF-8 bytes of the CSS as written,
			// before its image reference was rewritten in the copy.
			var md5 = BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes("body{background:url(../img/a.png)}"))).Replace("-", string.Empty).ToLower();
			Assert.Equal(string.Format("site_MD5HASH_{0}.css", md5), css);
			var js = Hashed("js", "app");
			var png = Hashed("img", "a");
			// The original stays because -d: is not given.
			Assert.True(File.Exists(Folder("css/site.css")));
			Assert.Equal(string.Format("<link href=\"css/{0}\"><script src=\"/js/{1}\"></script><script src=\"~/js/{1}?v=1\"></script><script src=\"http://cdn.example.com/js/{1}\"></script><img src=\"img/{2}\">", css, js, png), Read("index.html"));
			Assert.Equal(string.Format("<script src=\"../js/{0}\"></script>", js), Read("sub/page.html"));
			Assert.Equal(string.Format("body{{background:url(../img/{0})}}", png), Read("css/" + css));
			Assert.NotNull(Hashed("js", "LICENSE"));
			// Four assets: site.css, a.png, app.js and LICENSE.
			Assert.Contains("Number of asset files renamed: 4", output);
			Assert.Contains("Number of asset files deleted: 0", output);
			Assert.Contains("Number of source files updated: 4", output);
		}

		[Fact]
		public void ReferencesThatDoNotResolveToTheAssetAreLeftAlone()
		{
			// Each reference is close to the asset but is not it: a host not given by -i:, a
			// longer file name, another folder, and a bare name that would sit beside index.html
			// rather than in js.
			var html = "<script src=\"http://other.example.com/js/app.js\"></script><script src=\"js/app.js.map\"></script><script src=\"lib/app.js\"></script><script src=\"app.js\"></script>";
			Write("js/app.js", "app");
			Write("index.html", html);

			var output = Run(SiteArguments());

			Assert.NotNull(Hashed("js", "app"));
			Assert.Equal(html, Read("index.html"));
			Assert.Contains("Number of source files updated: 0", output);
		}

		[Fact]
		public void SiteRootedReferencesInASubfolderResolveFromTheRoot()
		{
			Write("site.css", "root");
			Write("sub/page.html", "<link href=\"/site.css\">");

			// The root itself is the asset folder, limited by -afef:css with -afeft:1. The leading
			// slash in sub/page.html is expected to resolve from the source root, not from sub.
			Run("-afp:" + _root, "-srfp:" + _root, "-sfp:" + _root, "-afef:css", "-afeft:1");

			Assert.Equal(string.Format("<link href=\"/{0}\">", Hashed("", "site")), Read("sub/page.html"));
		}

		[Fact]
		public void DeleteRemovesTheOriginalsAfterCopying()
		{
			Write("js/app.js", "app");
			Write("index.html", "<script src=\"js/app.js\"></script>");

			// -d:1 is expected to remove the original while the reference is still rewritten to
			// the copy.
			var output = Run(SiteArguments("-d:1"));

			Assert.False(File.Exists(Folder("js/app.js")));
			Assert.Equal(string.Format("<script src=\"js/{0}\"></script>", Hashed("js", "app")), Read("index.html"));
			Assert.Contains("Number of asset files deleted: 1", output);
		}

		[Fact]
		public void ExcludedFoldersKeepTheirFilesOut()
		{
			Write("js/vendor/lib.js", "lib");
			Write("js/vendorx/lib2.js", "lib2");
			Write("bin/page.html", "<script src=\"../js/vendorx/lib2.js\"></script>");
			Write("index.html", "<script src=\"js/vendor/lib.js\"></script>");

			// js/vendor is excluded by its full path, and bin through the %SourceRootPath% token.
			// js/vendorx starts with the same letters but must still be processed, and
			// bin/page.html must stay as written even though lib2.js gets a copy.
			Run(SiteArguments("-eafp:" + Folder("js/vendor"), "-esfp:%SourceRootPath%" + Path.DirectorySeparatorChar + "bin"));

			Assert.Null(Hashed("js/vendor", "lib"));
			Assert.NotNull(Hashed("js/vendorx", "lib2"));
			Assert.Equal("<script src=\"js/vendor/lib.js\"></script>", Read("index.html"));
			Assert.Equal("<script src=\"../js/vendorx/lib2.js\"></script>", Read("bin/page.html"));
		}

		[Fact]
		public void PathNameAndExtensionFiltersIncludeOrExclude()
		{
			var links = "<link href=\"css/site.css\"><script src=\"js/app.js\"></script><script src=\"js/other.js\"></script><img src=\"img/a.png\">";
			Write("css/site.css", "site");
			Write("js/app.js", "app");
			Write("js/other.js", "other");
			Write("img/a.png", "png");
			Write("index.html", links);
			Write("skip.html", links);
			Write("notes.txt", links);

			// -afnf with -afnft:1 keeps app.js and a.png, then -afef:png with no type switch drops
			// a.png again. On the source side skip.html is left out by -sfpf, and -sfef:html with
			// -sfeft:1 keeps only .html pages, so notes.txt is untouched.
			Run(SiteArguments("-afnf:app.js,a.png", "-afnft:1", "-afef:png", "-sfpf:" + Folder("skip.html"), "-sfef:html", "-sfeft:1"));

			var js = Hashed("js", "app");
			Assert.NotNull(js);
			Assert.Null(Hashed("js", "other"));
			Assert.Null(Hashed("css", "site"));
			Assert.Null(Hashed("img", "a"));
			Assert.Equal(links.Replace("js/app.js", "js/" + js), Read("index.html"));
			Assert.Equal(links, Read("skip.html"));
			Assert.Equal(links, Read("notes.txt"));
		}

		[Fact]
		public void UniqueExtensionsAreCountedForAssetsThenSources()
		{
			Write("css/site.css", "site");
			Write("css/print.css", "print");
			Write("index.html", "<link href=\"css/site.css\">");

			// With -c:1 the run only counts extensions, assets first and then sources, and no
			// hashed copy is made. The source count includes the css folder, since it lies under
			// the root.
			var output = Run(SiteArguments("-c:1"));

			var nl = Environment.NewLine;
			Assert.Contains(string.Format("Asset folders unique extensions:{0}.css : 2{0}", nl), output);
			Assert.Contains(string.Format("Source folders unique extensions:{0}.css : 2{0}.html : 1{0}", nl), output);
			Assert.Null(Hashed("css", "site"));
		}

		[Fact]
		public void SwitchesInOneQuotedArgumentWorkAsIfGivenSeparately()
		{
			Write("css/site.css", "site");
			Write("index.html", "<link href=\"css/site.css\">");

			var separately = Run(SiteArguments("-c:1", "-sfef:css"));
			// Joining every switch into one string with spaces mimics a single quoted argument;
			// the output must match the separate form exactly.
			var together = Run(string.Join(" ", SiteArguments("-c:1", "-sfef:css")));

			Assert.Contains("Source folders unique extensions:" + Environment.NewLine + ".html : 1", together);
			Assert.Equal(separately, together);

			Write("my-site web/a.css", "a");
			// The folder name has a space and a hyphen, so splitting the joined argument must not
			// cut the path at that space.
			var spaced = Run(string.Join(" ", "-c:1", "-afp:" + Folder("my-site web"), "-srfp:" + _root, "-sfp:" + _root));
			Assert.Contains("Asset folders unique extensions:" + Environment.NewLine + ".css : 1", spaced);
		}

		[Fact]
		public void ConfigSettingsAreUsedAndTheCommandLineOverridesThem()
		{
			// The test project's App.config sets SourceFileNamesFilter to legacy.html.
			Write("css/site.css", "site");
			Write("index.html", "<link href=\"css/site.css\">");
			Write("legacy.html", "<link href=\"css/site.css\">");

			// With only the config filter, one of the two .html pages is counted; -sfnf:other.html
			// replaces that filter, so both are counted.
			var fromConfig = Run(SiteArguments("-c:1"));
			var overridden = Run(SiteArguments("-c:1", "-sfnf:other.html"));

			Assert.Contains("Source folders unique extensions:" + Environment.NewLine + ".html : 1", fromConfig);
			Assert.Contains("Source folders unique extensions:" + Environment.NewLine + ".html : 2", overridden);
		}
	}
}
