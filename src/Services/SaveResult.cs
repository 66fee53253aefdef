using Tempo.Engine;
using Tempo.Models;
using Tempo.Pages;

namespace Tempo.Services;

/// <summary>Outcome of saving a workout; Limit when the list is full.</summary>
public enum SaveResult { Added, Updated, Limit }
