/*
 * Writes the linker's diagnostic reports into the context's diagnostics output directory, and does
 * nothing unless report generation is enabled in the linker options. Process runs the writers in a
 * fixed order, starting with the HTML dependency viewer, which may first extract a gzip-compressed
 * dependency XML so the page can fetch it. The other writers each read one piece of shared context
 * state (annotations, the modification tracker, the reflection tracker or the sweep reports) and
 * turn it into a plain-text log or a set of link XML files. Assemblies are sorted before writing,
 * so each log lists them in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Ordering;
using AlreTro.Diagnostic;
using AlreTro.Modification;
using AlreTro.Modification.Stats;
using AlreTro.Reflection;

namespace AlreTro.Steps.Diagnostic.Reports
{
	public class ReportGenerationStep : BaseUnityStep
	{
		/// <summary>
		/// Output file names. The compressed and decompressed report names differ only by the .gz
		/// suffix, which matches how WriteHtmlReport derives the extracted XML name.
		/// </summary>
		public const string ReportFileNameNoExtension = "linkreport";
		public const string CompressedReportFileName = "linkreport.xml.gz";
		public const string DecompressedReportFileName = "linkreport.xml";
		public const string HtmlReportFileName = "linkreport.html";
		public const string NeverInstantiatedReportFileName = "NeverInstantiated.log";
		public const string ModificationsReportFileName = "Modifications.log";
		public const string ReflectionUsagesFileName = "ReflectionUsages.log";
		/// <summary>
		/// Subdirectory name used under LinkXmlsForTroubleshooting/PerAssembly for the per-assembly
		/// link XML files.
		/// </summary>
		public const string LinkXmlTroubleshootingName = "Swept";

		protected override void Process()
		{
			// With reports disabled nothing is created, not even the diagnostics directory.
			if (!LinkerOptions.EnableReport)
				return;
			
			// Every writer below opens files directly in this directory, so it must exist before
			// the first one runs.
			Context.DiagnosticsOutputDirectory.EnsureDirectoryExists(); 
			
			// An exception from any writer stops the rest. WriteHtmlReport throws if the
			// compressed dependency file is missing, so in that case no other report is written.
			WriteHtmlReport();
			WriteAttributeLog();
			WriteModificationReport();
			WriteNeverInstantiatedLog();
			WritePreservationFiles();
			WriteReflectionUsagesReport();
		}

		/// <summary>
		/// Turns the single sweep report's assemblies into link XML files, both combined across
		/// assemblies and per assembly. The bool passed to PreserveGenerator is false for the
		/// members files and true for the types-only files.
		/// </summary>
		private void WritePreservationFiles()
		{
			var reports = Context.SweepReports;
			// No sweep report means no troubleshooting directory is created.
			if (reports.Count == 0)
				return;

			// Only one sweep report is supported; two or more abort the step.
			if (reports.Count > 1) 
				throw new NotImplementedException("Support for multiple sweep reports has not been implemented.  Did someone implement multipass?");

			var sweepReport = reports[0];
			var troubleshooting = Context.DiagnosticsOutputDirectory.Combine("LinkXmlsForTroubleshooting").EnsureDirectoryExists();
			
			// Sorting by name fixes the assembly order in the combined files. ToArray lets the
			// same sequence serve both files and the loop below.
			var modifiedAssemblies = sweepReport.Assemblies.OrderBy(asm => asm.Name).ToArray();
			PreserveGenerator.WritePreservations(troubleshooting.Combine("SweptMembers.xml"), modifiedAssemblies, false);
			PreserveGenerator.WritePreservations(troubleshooting.Combine("SweptTypesOnly.xml"), modifiedAssemblies, true);

			// Produces LinkXmlsForTroubleshooting/PerAssembly/Swept, holding two files per
			// assembly named after it, e.g. Foo-Members.xml and Foo-TypesOnly.xml.
			var perAssemblyDirectory = troubleshooting.Combine("PerAssembly", LinkXmlTroubleshootingName).EnsureDirectoryExists();
			foreach (SweepStats.ModifiedAssembly asm in modifiedAssemblies)
			{
				PreserveGenerator.WritePreservations(perAssemblyDirectory.Combine($"{asm.Name}-Members.xml"), asm, false);
				PreserveGenerator.WritePreservations(perAssemblyDirectory.Combine($"{asm.Name}-TypesOnly.xml"), asm, true);
			}
		}

		
		/// <summary>
		/// Writes one section per assembly in the context, including assemblies with no recorded
		/// reflection usages, which get a header with all counts zero. Detected is the total, and
		/// handled plus unhandled add up to it: 5 usages with 3 handled print Detected - 5 -
		/// Handled - 3 - Unhandled - 2.
		/// </summary>
		void WriteReflectionUsagesReport()
		{
			using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(ReflectionUsagesFileName)))
			{
				ReadOnlyDictionary<AssemblyDefinition, List<ReflectionUsage>> usages = Context.ReflectionTracker.Usages;

				foreach (var assemblyDefinition in Context.GetAssemblies().ToSortedCollection())
				{
					List<ReflectionUsage> assemblyUsages;

					// An assembly absent from the tracker had no usages recorded. An empty list
					// keeps the header and the loop uniform.
					if (!usages.TryGetValue(assemblyDefinition, out assemblyUsages))
						assemblyUsages = new List<ReflectionUsage>();

					writer.WriteLine("---------------------------------------------------");
					writer.WriteLine(string.Format("Assembly: {0} - Detected - {1} - Handled - {2} - Unhandled - {3}", assemblyDefinition.Name.Name, assemblyUsages.Count(),  assemblyUsages.Count(u => u.WasHandled) ,  assemblyUsages.Count(u => !u.WasHandled)));
					writer.WriteLine("---------------------------------------------------");

					foreach (var usage in assemblyUsages.ToSortedCollection(new ReflectionUsageComparer()))
					{
						writer.WriteLine(String.Format("  Caller : {0}", usage.Caller));
						writer.WriteLine(String.Format("    Handled : {0}", usage.WasHandled));
						writer.WriteLine(String.Format("    Instruction : {0}", usage.CallInstruction));
						// Only a handled usage has a detected member to print; unhandled ones
						// print Nothing.
						if (usage.WasHandled)
						{
							writer.WriteLine(String.Format("    Marked : {0}", usage.DetectedMember));
						}
						else
						{
							writer.WriteLine("    Marked : Nothing");
						}

						// A null instruction list marks a failed stack evaluation. An empty one
						// prints the Stack Eval header with no lines under it.
						if (usage.StackEvaluationInstructions == null)
						{
							writer.WriteLine("    Stack Eval : Failed");
						}
						else
						{
							writer.WriteLine("    Stack Eval :");
							foreach (var statsInstruction in usage.StackEvaluationInstructions)
							{
								writer.WriteLine(string.Format("      {0}", statsInstruction));
							}
						}
					}

				}
			}
		}

		/// <summary>
		/// Lists, per assembly, the reference types that the annotations never recorded as
		/// instantiated. Assemblies whose action is Skip, Copy, CopyUsed or Delete are not scanned.
		/// For them the list stays null, and the log prints the action instead of a count.
		/// </summary>
		void WriteNeverInstantiatedLog()
		{
			using (var neverInstantiatedLog = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(NeverInstantiatedReportFileName)))
			{
				foreach (var assemblyDefinition in Context.GetAssemblies().ToSortedCollection())
				{
					AssemblyAction assemblyAction = Context.Annotations.GetAction(assemblyDefinition);

					List<TypeDefinition> typesThatAreNeverInstantiated = null;

					if (assemblyAction != AssemblyAction.Skip && assemblyAction != AssemblyAction.Copy && assemblyAction != AssemblyAction.CopyUsed && assemblyAction != AssemblyAction.Delete)
					{
						typesThatAreNeverInstantiated = CollectTypesThatAreNeverInstantiated(assemblyDefinition);
					}

					neverInstantiatedLog.WriteLine("---------------------------------------------------");
					neverInstantiatedLog.WriteLine("Assembly: " + assemblyDefinition.Name.Name);
					if (typesThatAreNeverInstantiated != null)
					{
						neverInstantiatedLog.WriteLine(string.Format("  Total Types Never Instantiated = {0}", typesThatAreNeverInstantiated.Count));
					}
					else
					{
						neverInstantiatedLog.WriteLine(string.Format("  Assembly was not linked.  Action was `{0}`", assemblyAction));
					}
					neverInstantiatedLog.WriteLine("---------------------------------------------------");

					if (typesThatAreNeverInstantiated != null)
					{
						foreach (var typeDefinition in typesThatAreNeverInstantiated.ToSortedCollection())
						{
							neverInstantiatedLog.WriteLine("  " + typeDefinition.FullName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Collects classes only. Interfaces and value types are excluded, as are types that are
		/// both abstract and sealed, which is how C# static classes appear in metadata, so they can
		/// never have instances. Abstract classes that are not sealed are still listed when no
		/// instance was recorded.
		/// </summary>
		List<TypeDefinition> CollectTypesThatAreNeverInstantiated(AssemblyDefinition assemblyDefinition)
		{
			List<TypeDefinition> typesNeverInstantiated = new List<TypeDefinition>();
			foreach (TypeDefinition type in assemblyDefinition.AllDefinedTypes())
			{
				if (type.IsInterface || type.IsValueType)
					continue;

				if (type.IsAbstract && type.IsSealed)
					continue;

				if (Context.Annotations.IsInstantiated(type))
					continue;

				typesNeverInstantiated.Add(type);
			}

			return typesNeverInstantiated;
		}

		/// <summary>
		/// Writes the modification log only when the tracker holds information; otherwise no file
		/// is created. The log has a summary of net instructions removed, the recorded edits per
		/// method, and how many pass results each processed method collected.
		/// </summary>
		void WriteModificationReport()
		{
			var tracker = Context.ModificationTracker;
			if (!tracker.HasInformation)
				return;
			
			using (var modifications = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(ModificationsReportFileName)))
			{
				modifications.WriteLine("---------------------------------------------------");
				modifications.WriteLine("All Assemblies");
				modifications.WriteLine("---------------------------------------------------");
				modifications.WriteLine("Summary:");
				modifications.WriteLine($"  Net Instructions Removed = {tracker.CalculateNetInstructionsRemoved(true)}");
				modifications.WriteLine("---------------------------------------------------");

				foreach (var asm in Context.GetAssemblies().ToSortedCollection())
				{
					// Assemblies whose action does not allow body edits, and those with no
					// recorded edits, get no section at all.
					if(!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, asm))
						continue;
					var appliedEdits = tracker.EditsInAssembly(asm);
					if (appliedEdits == null)
						continue;
					modifications.WriteLine("----------------------------");
					modifications.WriteLine(asm.Name.Name);
					modifications.WriteLine("----------------------------");

					foreach (var item in appliedEdits.ItemsSortedByKey())
					{
						// Outside no-sweep mode, methods the annotations did not mark are left
						// out, so edits to methods that were not kept are not shown.
						if(Context.NoSweepMode || Context.Annotations.IsMarked(item.Key))
						{
							modifications.WriteLine(item.Key.FullName);
							foreach (var change in item.Value)
							{
								modifications.WriteLine(change.FormatForLogging());
							}
						}
					}
					
				}
				modifications.WriteLine("---------------------------------------------------");
				modifications.WriteLine("Processed Methods");
				modifications.WriteLine("---------------------------------------------------");
				// Methods with the most pass results come first. Each line gives the total, then
				// the count for each PassResult: results WaitingOnDependencies, Modified,
				// Modified, NoneAvailable print 4 (W:1 M:2 N:1) followed by the method's full
				// name.
				foreach (var methodResults in tracker.GetProcessingResults().OrderBy(p => p.Value.Count).Reverse())
				{
					var waitedOn = methodResults.Value.Count(item => { return item == PassResult.WaitingOnDependencies; });
					var modified = methodResults.Value.Count(item => { return item == PassResult.Modified; });
					var noneAvailable = methodResults.Value.Count(item => { return item == PassResult.NoneAvailable; });
					modifications.WriteLine($"{methodResults.Value.Count} (W:{waitedOn} M:{modified} N:{noneAvailable}) {methodResults.Key.FullName}");
				}
			}
		}

		/// <summary>
		/// For each assembly whose action is Link, lists the attribute types it still defines in
		/// sorted order, or "No attributes remaining" when there are none. Assemblies with any
		/// other action are skipped entirely.
		/// </summary>
		void WriteAttributeLog()
		{
			using (var attributeLog = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("KeptAttributes.log")))
			{
				foreach (var assemblyDefinition in Context.GetAssemblies().ToSortedCollection())
				{
					if (Context.Annotations.GetAction(assemblyDefinition) != AssemblyAction.Link)
						continue;

					attributeLog.WriteLine("----------------------------");
					attributeLog.WriteLine(assemblyDefinition.Name.Name);
					attributeLog.WriteLine("----------------------------");

					var attributes = assemblyDefinition.AllDefinedTypes().Where(t => t.IsAttribute()).ToSortedCollection();
					if (attributes.Count == 0)
					{
						attributeLog.WriteLine("No attributes remaining");
						continue;
					}

					foreach (var attribute in attributes)
					{
						attributeLog.WriteLine(attribute.FullName);
					}
				}
			}
		}

		/// <summary>
		/// Produces the HTML dependency viewer. The page loads the dependency XML by bare file
		/// name, so the XML has to sit next to the HTML in the diagnostics directory for the page
		/// to find it.
		/// </summary>
		void WriteHtmlReport()
		{
			var dependenciesFile = Tracer.DependenciesFileName.ToNPath();
			var reportXmlPath = dependenciesFile;
			// A gzip-compressed file is extracted beside itself with the last extension dropped,
			// e.g. linkreport.xml.gz becomes linkreport.xml. An uncompressed file is referenced as
			// is, with no existence check.
			if (dependenciesFile.ExtensionWithDot == ".gz")
			{
				reportXmlPath = dependenciesFile.Parent.Combine(dependenciesFile.FileNameWithoutExtension);

				if (!File.Exists(dependenciesFile))
					throw new FileNotFoundException($"Expected the compressed report file to exist at {dependenciesFile}");
				using (var compressedFileStream = System.IO.File.OpenRead(dependenciesFile.ToString()))
				using (var decompressionStream = new GZipStream(compressedFileStream, CompressionMode.Decompress))
				using (var uncompressedFileReader = new StreamReader(decompressionStream))
				using (var decompressedOutput = new StreamWriter(reportXmlPath.ToString()))
				{
					// The whole decompressed content is read into memory and written out in one
					// go. Any existing file at the target path is overwritten.
					decompressedOutput.Write(uncompressedFileReader.ReadToEnd());
				}
			}
			
			// Only the file name is passed, not the path, because the page requests it relative to
			// its own location.
			WriteHtmlTo(Context.DiagnosticsOutputDirectory.Combine(HtmlReportFileName), reportXmlPath.FileName);
		}

		/// <summary>
		/// Writes a static page whose script fetches the XML with jQuery. It builds a usedBy map
		/// and a requires map from each edge element's e and b attributes, and a sizes map from
		/// size elements, then draws one chosen node's neighbours with vis.Network; jQuery UI
		/// autocomplete picks that node.
		/// </summary>
		static void WriteHtmlTo(string outputPath, string reportFileName)
		{
			using (var writer = new StreamWriter(outputPath))
			{
				// In ShowDeps, the chosen node is id 0, and ids 1 and 2 are hidden anchors at y
				// -200 and 200. Hidden edges to them pull usedBy entries above and requires
				// entries below, and usedBy entries are shaded darker when they have no users of
				// their own. Only the first 40 nodes reach the graph, and search offers at most 20
				// matches. Double-clicking re-centres on a node, and a 100 ms poll redraws when
				// the URL hash changes.
				writer.Write(@"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {
        width: 100%;
        height: calc(100% - 20px);
      }
      #searchNode {
        width: 400px;
      }
      html, body{
        height:100%;
        overflow:hidden;
      }
    </style>
    <script>
      usedBy = {};
      requires = {};
      allNodes = new Set();
      sizes = {};
      $.get(""" + reportFileName + @""",function(data){
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({
          source: function(request, response) {
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          },
          select: function(e, ui) {
            ShowDeps(ui.item.value);
          }
        });
      });
      function labelFor(label)
      {
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }
      function ShowDeps(nodeName)
      {
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {background:'#9090ff', border:'#000000'}});
        nodes.push({id: index++, y: -200, hidden: true});
        nodes.push({id: index++, y: 200, hidden: true});
        if (typeof usedBy[nodeName] !== 'undefined')
        {
          for(let u of usedBy[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'from'});
            edges.push({from: 1, to: index, hidden: true});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#ff9090', border:'#000000'}});
            else
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#c05050', border:'#000000'}});
          }
        }
        if (typeof requires[nodeName] !== 'undefined')
        {
          for(let u of requires[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'to'});
            edges.push({from: 2, to: index, hidden: true});
            nodes.push({id: index++, label: labelFor(u), nodeName: u, y: 200, color: {background:'#90ff90', border:'#000000'}});
          }
        }
        var container = document.getElementById('mygraph');
        var data = {
          nodes: nodes.slice(0, 40),
          edges: edges
        };
        var options = {
          nodes: {
              shape: 'box',
              shadow:true
          },
          edges: {
            shadow:true
          }
        };
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        });
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }
      var hash = window.location.hash;
      setInterval(function(){
          if (window.location.hash != hash) {
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }
      }, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>");
			}
		}

	}
}
