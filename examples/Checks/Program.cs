// Example host for prineVio.Checks: reads a resource tree from JSON (tree.json beside the program,
// or the file named as the first argument), runs every advanced check against every node of the
// tree with the root as the server, and prints each finding with its script (results that pass,
// with severity 0, are only counted).
using Checks.Example;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Checks.Advanced;

string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "tree.json");
JsonResourceNode server = JsonResourceNode.Parse(File.ReadAllText(path));
List<IResourceNode> nodes = server.SelfAndDescendants().ToList();
int findings = 0, passes = 0;
foreach (IAdvancedCheck check in AdvancedCheckRegistry.All.OrderBy(c => c.CheckTypeName, StringComparer.Ordinal))
{
    var checkType = new CheckType { CheckTypeName = check.CheckTypeName, DisplayName = check.CheckTypeName };
    foreach (IResourceNode node in nodes)
    {
        foreach (CheckResult result in check.Run(checkType, server, node))
        {
            if (result.Severity <= 0)
            {
                passes++;
                continue;
            }
            findings++;
            Console.WriteLine($"[{result.Status} {result.Severity}] {check.CheckTypeName} on {result.ObjectIdentifier ?? node.FullPath}: {result.OutputText}");
            foreach (string finding in result.Findings) Console.WriteLine("    - " + finding);
            if (!string.IsNullOrWhiteSpace(result.Script))
                Console.WriteLine("    script:" + Environment.NewLine + "      " + result.Script.Trim().ReplaceLineEndings(Environment.NewLine + "      "));
        }
    }
}
Console.WriteLine($"{findings} findings and {passes} passes from {AdvancedCheckRegistry.All.Count} checks on {nodes.Count} resources.");
