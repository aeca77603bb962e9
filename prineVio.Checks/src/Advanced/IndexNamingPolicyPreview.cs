/*
 * Checks an unsaved naming-policy edit and previews the names it would give a set of sample
 * indexes. Validate returns the first failure message, or null when the policy passes every check.
 * Build parses the script once, then names each sample separately. A parse failure marks the whole
 * preview invalid, while a failure on one sample is recorded against that sample only.
 */
using Alvavan.Shared.Utility.IndexNaming;
using Alvavan.Shared.Utility.Scripting;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Resolves an unsaved edit of the index naming policy into real names for a set of sample indexes, for the
/// settings UI.
/// </summary>
public static class IndexNamingPolicyPreview
{
    /// <summary>
    /// A custom script of exactly 4000 characters passes; 4001 fails.
    /// </summary>
    private const int CustomScriptMaxLength = 4000;

    /// <summary>The failure the UI shows — null when the policy is valid.</summary>
    public static string? Validate(IndexNamingSettings settings)
    {
        if (!IndexNamingPolicy.IsKnownPolicy(settings.Policy))
        {
            return "Choose one of the supplied policies, or a custom policy.";
        }

        if (settings.Policy == "custom" && string.IsNullOrWhiteSpace(settings.CustomScript))
        {
            return "Write a custom policy before selecting it.";
        }

        // This runs whatever the policy is, so an overlong leftover custom script blocks even a
        // supplied policy.
        if (settings.CustomScript is { Length: > CustomScriptMaxLength })
        {
            return $"A custom policy must be under {CustomScriptMaxLength:N0} characters.";
        }

        try
        {
            // The parsed program is discarded; only whether parsing throws matters here.
            IndexNamingPolicy.ParseScript(settings.Script);
            return null;
        }
        catch (Exception exception)
        {
            return "The policy could not be read: " + exception.Message;
        }
    }

    public static ApiIndexNamingPreviewDto Build(IndexNamingSettings settings)
    {
        // Build repeats only the known-policy check; other faults surface as exceptions from
        // parsing.
        if (!IndexNamingPolicy.IsKnownPolicy(settings.Policy))
        {
            return new ApiIndexNamingPreviewDto { Valid = false, Error = "Unknown policy." };
        }

        try
        {
            SyntaxTreeProgram program = IndexNamingPolicy.ParseScript(settings.Script);
            List<ApiIndexNamingSampleDto> samples = [];
            foreach ((string label, IndexNamingFacts facts) in IndexNamingPolicy.SampleIndexes())
            {
                // Catching per sample lets one failing sample report its error while the rest
                // still show names.
                try
                {
                    string name = IndexNamingPolicy.GenerateName(program, facts);
                    // An empty name is still listed, with its Name left empty and Error explaining
                    // that such indexes are not checked.
                    samples.Add(new ApiIndexNamingSampleDto
                    {
                        Label = label,
                        Name = name,
                        Error = string.IsNullOrEmpty(name) ? "No name — indexes like this are not checked." : null,
                    });
                }
                catch (Exception exception)
                {
                    samples.Add(new ApiIndexNamingSampleDto { Label = label, Error = exception.Message });
                }
            }

            return new ApiIndexNamingPreviewDto { Valid = true, Samples = samples };
        }
        catch (Exception exception)
        {
            return new ApiIndexNamingPreviewDto { Valid = false, Error = exception.Message };
        }
    }
}
