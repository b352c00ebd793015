/*
 * Splits a CSD XML file into one file per Screen, List and GridColumn entry, or merges such files
 * back into it, as the split and merge commands. Both commands load the CSD, run HandleAsset for
 * the three asset types in the fixed order Screen, List, GridColumn, and then call
 * HandleCompletion once. Split writes each entry to its own file inside a wrapper root. Merge
 * empties each section of the loaded CSD, refills it from the asset files and writes the result
 * beside the CSD. When merge is limited to chosen screens, the Screen pass records which lists and
 * grid columns those screens name, and the later passes read that record, so the order of the
 * passes matters.
 */
using McMaster.Extensions.CommandLineUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace csdassets
{
    [Subcommand(typeof(SplitCsd), typeof(MergeCsd))]
    internal class Program
    {
        /// <summary>
        /// Execute parses the arguments, checks the Required and FileExists options, and runs the
        /// chosen subcommand's OnExecute. With no subcommand it runs the OnExecute below, which
        /// prints help and returns exit code 1.
        /// </summary>
        public static int Main(string[] args) => CommandLineApplication.Execute<Program>(args);

        private int OnExecute(CommandLineApplication app)
        {
            app.ShowHelp();
            return 1;
        }

        /// <summary>
        /// Shared by both commands so that split asset files and the merged CSD are written with
        /// the same indentation.
        /// </summary>
        private static readonly XmlWriterSettings _xmlSettings = new XmlWriterSettings { Indent = true };

        private abstract class CsdSubcommand
        {
            [Option(ShortName = "csd", Description = @"c:\path\to\csd")]
            [Required, FileExists]
            public string CsdFile { get; set; }

            [Option(ShortName = "csf", Description = @"c:\path\to\csf\ folder for Screens assets")]
            [Required]
            public string CsfFolder { get; set; }

            [Option(ShortName = "csl", Description = @"c:\path\to\csl\ folder for Lists assets")]
            [Required]
            public string CslFolder { get; set; }

            [Option(ShortName = "csg", Description = @"c:\path\to\csg\ folder for GridColumns assets")]
            [Required]
            public string CsgFolder { get; set; }

            protected virtual void HandleAsset(XmlDocument csd, string folder, string extension, string type) { }
            protected virtual void HandleCompletion(XmlDocument csd) { }

            public void OnExecute()
            {
                var csd = new XmlDocument();

                csd.Load(CsdFile);

                // Screen must come first, because MergeCsd fills its list and grid column
                // selections during the Screen pass.
                foreach (var (folder, extension, type) in new[] {
                    (CsfFolder, "csf", "Screen"),
                    (CslFolder, "csl", "List"),
                    (CsgFolder, "csg", "GridColumn")
                })
                    HandleAsset(csd, folder, extension, type);

                HandleCompletion(csd);
            }

            /// <summary>
            /// The same mapping is used by split and merge, so names round-trip between them: for
            /// example, name "Orders/Detail" with extension "csf" becomes "Orders_Detail.csf" in
            /// the folder.
            /// </summary>
            protected string getAssetPath(string folder, string name, string extension) => Path.Combine(folder, name.Replace('/', '_') + "." + extension);
        }

        [Command("split", Description = "Split csd assets")]
        private class SplitCsd : CsdSubcommand
        {
            protected override void HandleAsset(XmlDocument csd, string folder, string extension, string type)
            {
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                // Matches every Screen element whose parent is a Screens element (likewise List
                // and GridColumn), anywhere in the CSD.
                foreach (XmlNode csdXmlNode in csd.SelectNodes("//"+type+"s/"+type))
                {
                    var name = csdXmlNode.Attributes["Name"].Value;
                    var assetPath = getAssetPath(folder, name, extension);

                    using (var writer = XmlWriter.Create(assetPath, _xmlSettings))
                    {
                        var assetXmlDocument = new XmlDocument();
                        // Wraps the entry as, for example, COSSScreenFile/Screens/Screen, which is
                        // the path MergeCsd later reads back with "//Screens/Screen".
                        var root = assetXmlDocument.AppendChild(assetXmlDocument.CreateElement("COSS"+type+"File"));
                        var node = root.AppendChild(assetXmlDocument.CreateElement(type + "s"));
                        
                        // ImportNode makes a deep copy owned by the new document, since a node
                        // from the CSD cannot be appended to it directly.
                        node.AppendChild(assetXmlDocument.ImportNode(csdXmlNode, true));
                        assetXmlDocument.WriteTo(writer);
                    }

                    Console.WriteLine($"{assetPath} updated");
                }
            }
        }

        [Command("merge", Description = "Merge csd assets")]
        private class MergeCsd : CsdSubcommand
        {
            [Option(ShortName = "s", Description = "Screen(s) to merge (instead of all)")]
            public string[] Screens { get; set; } = new string[] { };  

            [Option(ShortName = "a", Description = "When Screen(s) are specified, merge all Lists and GridColumns (instead of related ones only)")]
            public bool AllAuxAssets { get; set; } = false;

            /// <summary>
            /// A null selection means the List or GridColumn pass merges every file in its folder.
            /// They are set only when screens are given without the -a option.
            /// </summary>
            string[] _listsToMerge = null;
            string[] _gridColumnsToMerge = null;

            /// <summary>
            /// Always reads a screen file from CsfFolder and returns the text of the elements that
            /// the XPath matches, deduplicated and sorted. The followed set is seeded with the
            /// starting screen on the first call and shared through the recursion.
            /// </summary>
            private string[] FindReferencedAssets(string screen, string extension, string expression, bool recurse=false, HashSet<string> followed=null)
            {
                var screenPath = getAssetPath(CsfFolder, screen, extension);
                var document = XDocument.Load(screenPath);
                var names = document.XPathSelectElements(expression).Select(node => node.Value);
                followed = followed ?? new HashSet<string> { screen };

                // A recursive search follows each found name as another screen file, each screen
                // at most once, so a screen that opens itself or a cycle of screens still ends.
                return (!recurse 
                        ? names 
                        : names
                            .Where(name => followed.Add(name))
                            .Select(name => FindReferencedAssets(name, extension, expression, recurse: true, followed))
                            .SelectMany(assets => assets)
                            .Union(names))
                    .Distinct()
                    .OrderBy(name=>name)
                    .ToArray();
            }

            protected override void HandleAsset(XmlDocument csd, string folder, string extension, string type)
            {
                var csdMergeList = csd.SelectSingleNode($"//{type}s");
                
                // Drops the section's existing children so that the merged files replace them
                // instead of being added after them.
                csdMergeList.RemoveAll();

                string[] namesToMerge = null;

                switch (type)
                {
                    case "Screen":
                        if (Screens.Length > 0)
                        {
                            // Each requested screen is joined with every screen it reaches through
                            // popup or activate properties. For example, -s A, where A opens B and
                            // B opens C, gives A, B, C.
                            namesToMerge = Screens
                                .Select(screen => new[] { screen }
                                    .Union(FindReferencedAssets(screen, extension, "//Property[@Name='MasterDetailPopupScreenName' or @Name='ActivateScreenName']", recurse: true)))
                                .SelectMany(assets => assets)    // https://stackoverflow.com/a/4892095
                                .Distinct()
                                .OrderBy(name=>name)
                                .ToArray();

                            // The lookups are not recursive, since list and grid column names are
                            // read only from the selected screens' own files.
                            if (!AllAuxAssets)
                            {
                                _listsToMerge = namesToMerge
                                    .Select(screen => FindReferencedAssets(screen, extension, "//Property[@Name='ListName']"))
                                    .SelectMany(assets => assets)
                                    .Distinct()
                                    .OrderBy(name=>name)
                                    .ToArray();

                                _gridColumnsToMerge = namesToMerge
                                    .Select(screen => FindReferencedAssets(screen, extension, "//Property[@Name='GridColumnName']"))
                                    .SelectMany(assets => assets)
                                    .Distinct()
                                    .OrderBy(name=>name)
                                    .ToArray();
                            }
                        }
                        break;
                    case "List":
                        namesToMerge = _listsToMerge;
                        break;
                    case "GridColumn":
                        namesToMerge = _gridColumnsToMerge;
                        break;
                }

                // Without a selection, every file with the asset's extension in the folder is
                // merged.
                var filesToMerge =
                    namesToMerge?
                        .Select(name => getAssetPath(folder, name, extension))
                        .ToArray()
                    ?? 
                        Directory.GetFiles(folder, "*." + extension);

                foreach (var assetPath in filesToMerge)
                {
                    var assetDocument = new XmlDocument();
                    assetDocument.Load(assetPath);

                    // Takes the first entry under the wrapper's section, the single entry that
                    // split writes per file.
                    var assetNode = assetDocument.SelectSingleNode($"//{type}s/{type}");
                    
                    // The entry is imported into the CSD document before it is appended, so that
                    // it belongs to the document it joins.
                    csdMergeList.AppendChild(csd.ImportNode(assetNode, true));
                    
                    Console.WriteLine($"{assetPath} merged");
                }
            }

            protected override void HandleCompletion(XmlDocument csd)
            {
                // Writes to a sibling path, for example "app.csd" becomes "app.csd.$$$.csd", and
                // the loaded CSD file itself is left unchanged.
                using (var writer = XmlWriter.Create(CsdFile + ".$$$.csd", _xmlSettings))
                {
                    csd.WriteTo(writer);
                }

                Console.WriteLine($"{CsdFile} updated");
            }
        }
    }
}
