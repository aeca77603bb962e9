/*
 * Reports whether DbErrorClassifier classifies an exception, or a bare error message, as a
 * permission-denied collection failure.
 */
using System.Diagnostics.CodeAnalysis;
using prineVio.Contracts;

namespace prineVio.Database;

public static class PermissionDeniedError
{
    public static bool IsPermissionDenied(Exception error) =>
        DbErrorClassifier.Classify(error) == CollectionFailureKind.PermissionDenied;

    public static bool IsPermissionDenied(string message) =>
        DbErrorClassifier.Classify(message) == CollectionFailureKind.PermissionDenied;
}
