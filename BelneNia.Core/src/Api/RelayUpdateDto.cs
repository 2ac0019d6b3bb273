using System;

namespace BelneNia.Core.Api;

/// <summary>Údaje o aktualizaci relé — verze a její otisk.</summary>
/// <param name="Force">Vynutí stažení aktualizace.</param>
public sealed record RelayUpdateDto(string Version, string Sha256, long SizeBytes, bool Force);
