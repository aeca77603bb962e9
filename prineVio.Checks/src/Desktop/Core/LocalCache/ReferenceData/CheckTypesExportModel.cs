namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>The file shape of exported check types: <c>{"checkTypes": [...]}</c>.</summary>
public sealed record CheckTypesExportModel(List<CheckType> CheckTypes);
