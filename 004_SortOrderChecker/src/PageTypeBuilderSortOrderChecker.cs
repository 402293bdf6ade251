/*
 * An MSBuild task that checks the assembly folder exists, turns TreatAsErrors into a flag, and
 * passes both, with the task itself, to SortOrderChecker.CheckSortOrders.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PageTypeBuilder.SortOrderChecker;

public class PageTypeBuilderSortOrderChecker : Task
{
    private ITaskItem _assemblyFolderPath;
    private ITaskItem _treatAsErrors;

    [Required]
    public ITaskItem AssemblyFolderPath
    {
        get { return _assemblyFolderPath; }
        set { _assemblyFolderPath = value; }
    }

    [Required]
    public ITaskItem TreatAsErrors
    {
        get { return _treatAsErrors; }
        set { _treatAsErrors = value; }
    }

    public override bool Execute()
    {
        // Trimming keeps stray whitespace from the project file from failing the existence check.
        var folderPath = AssemblyFolderPath.ItemSpec.Trim();
        if (!Directory.Exists(folderPath))
        {
            // Logging an error and returning false fails the build.
            Log.LogError("Folder path '{0}' does not exist.", folderPath);
            return false;
        }
        // Only exactly "1" after trimming turns errors on; "true" or any other value means
        // warnings.
        var treatAsErrors = TreatAsErrors.ItemSpec.Trim() == "1";

        var sortOrdersAreValid = new SortOrderChecker().CheckSortOrders(SortOrderChecker.RunType.BuildTask, folderPath, treatAsErrors, this);
        // Problems fail the build only when they are logged as errors; warnings let it go on.
        return sortOrdersAreValid || !treatAsErrors;
    }
}
