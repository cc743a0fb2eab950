/*
 * Manages a list of APU definitions keyed by code, matched after trimming the requested code and
 * ignoring case. Lookups return deep copies made by Clone, so callers can edit the results without
 * touching the list. The mutating methods change the caller's collection in place. Updates,
 * renames and code changes of an existing entry raise its Version by one and restamp UpdatedAtUtc.
 * Upsert and Duplicate add fresh copies rather than the objects passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services.Apu
{
    public sealed class ApuCatalogService
    {
        /// <summary>
        /// A null source gives an empty list. Entries with blank codes are dropped, and the rest
        /// are cloned before sorting, so neither the ordering nor later edits touch the source.
        /// </summary>
        public IReadOnlyList<ApuDefinition> List(IEnumerable<ApuDefinition> source)
        {
            return (source ?? Enumerable.Empty<ApuDefinition>())
                .Where(a => !string.IsNullOrWhiteSpace(a.Codigo))
                .Select(Clone)
                .OrderBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Only the requested code is trimmed; stored codes are compared exactly as they are, so a
        /// stored " A1" is not found by "A1". Returns null for a blank code or when nothing
        /// matches.
        /// </summary>
        public ApuDefinition GetByCode(IEnumerable<ApuDefinition> source, string code)
        {
            var normalized = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }
            var found = (source ?? Enumerable.Empty<ApuDefinition>())
                .FirstOrDefault(a => string.Equals(a.Codigo, normalized, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : Clone(found);
        }

        /// <summary>
        /// A non-null preferredCode wins over draft.Codigo. A blank result throws before anything
        /// is changed.
        /// </summary>
        public ApuDefinition Upsert(ICollection<ApuDefinition> target, ApuDefinition draft, string preferredCode = null)
        {
            var code = (preferredCode ?? draft.Codigo ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new InvalidOperationException("Código APU inválido.");
            }

            var existing = target.FirstOrDefault(a => string.Equals(a.Codigo, code, StringComparison.OrdinalIgnoreCase));
            // A new entry is a clone of the draft, so later edits to the draft do not leak into
            // the list. The draft's version is kept but floored at 1.
            if (existing == null)
            {
                var created = Clone(draft);
                created.Codigo = code;
                created.Version = Math.Max(1, created.Version);
                created.UpdatedAtUtc = DateTime.UtcNow;
                target.Add(created);
                return Clone(created);
            }

            // An existing entry is updated in place, keeping the instance that other holders may
            // reference; the draft's own Version is ignored. Example: a stored version 0 becomes
            // Max(1,0)+1 = 2, and a version 3 becomes 4.
            ApplyMutable(existing, draft);
            existing.Codigo = code;
            existing.Version = Math.Max(1, existing.Version) + 1;
            existing.UpdatedAtUtc = DateTime.UtcNow;
            return Clone(existing);
        }

        /// <summary>
        /// Removes only the first match by code. Returns false for a blank code or when nothing is
        /// found.
        /// </summary>
        public bool DeleteByCode(ICollection<ApuDefinition> target, string code)
        {
            var normalized = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }
            var found = target.FirstOrDefault(a => string.Equals(a.Codigo, normalized, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return false;
            }
            target.Remove(found);
            return true;
        }

        public bool Rename(ICollection<ApuDefinition> target, string code, string newName)
        {
            var normalizedCode = (code ?? string.Empty).Trim();
            var normalizedName = (newName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedCode) || string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            var found = target.FirstOrDefault(a => string.Equals(a.Codigo, normalizedCode, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return false;
            }

            // The name is stored trimmed; the code and resource lists are left unchanged.
            found.Nombre = normalizedName;
            found.Version = Math.Max(1, found.Version) + 1;
            found.UpdatedAtUtc = DateTime.UtcNow;
            return true;
        }

        public bool RenameCode(ICollection<ApuDefinition> target, string code, string newCode)
        {
            var normalizedCode = (code ?? string.Empty).Trim();
            var normalizedNewCode = (newCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedCode) || string.IsNullOrWhiteSpace(normalizedNewCode))
            {
                return false;
            }

            // A case-only change such as "ab" to "AB" returns true with no edit and no version
            // bump, because the two codes compare equal.
            if (string.Equals(normalizedCode, normalizedNewCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var existing = target.FirstOrDefault(a => string.Equals(a.Codigo, normalizedCode, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                return false;
            }

            // The entry's own instance is excluded, so only another entry already holding the new
            // code blocks the change, and the method returns false.
            var collides = target.Any(a => !ReferenceEquals(a, existing) &&
                                           string.Equals(a.Codigo, normalizedNewCode, StringComparison.OrdinalIgnoreCase));
            if (collides)
            {
                return false;
            }

            existing.Codigo = normalizedNewCode;
            existing.Version = Math.Max(1, existing.Version) + 1;
            existing.UpdatedAtUtc = DateTime.UtcNow;
            return true;
        }

        public ApuDefinition Duplicate(ICollection<ApuDefinition> target, string sourceCode)
        {
            // GetByCode returns a fresh clone, so the object renamed and added below is a new
            // instance independent of the source entry.
            var source = GetByCode(target, sourceCode);
            if (source == null)
            {
                return null;
            }

            // One suffix counter serves both loops. The code loop finds the first free "_copiaN",
            // and the name loop continues from that N. Example: if "A_copia1" and "Muro_copia2"
            // are taken, the code becomes "A_copia2" and the name check moves on to "Muro_copia3".
            var suffix = 1;
            var newCode = $"{source.Codigo}_copia{suffix}";
            while (target.Any(a => string.Equals(a.Codigo, newCode, StringComparison.OrdinalIgnoreCase)))
            {
                suffix++;
                newCode = $"{source.Codigo}_copia{suffix}";
            }

            // A blank source name falls back to "APU_copiaN".
            var newName = string.IsNullOrWhiteSpace(source.Nombre)
                ? $"APU_copia{suffix}"
                : $"{source.Nombre}_copia{suffix}";
            while (target.Any(a => string.Equals(a.Nombre, newName, StringComparison.OrdinalIgnoreCase)))
            {
                suffix++;
                newName = string.IsNullOrWhiteSpace(source.Nombre)
                    ? $"APU_copia{suffix}"
                    : $"{source.Nombre}_copia{suffix}";
            }

            source.Codigo = newCode;
            source.Nombre = newName;
            // The copy starts over at version 1, whatever the source's version was.
            source.Version = 1;
            source.UpdatedAtUtc = DateTime.UtcNow;
            target.Add(source);
            return Clone(source);
        }

        /// <summary>
        /// Copies the editable fields and rebuilds Totals and the three resource lists as new
        /// objects, so the target shares no nested object with the source. A null Totals or list
        /// becomes an empty one. A blank unit becomes "und"; otherwise the unit is trimmed. Codigo,
        /// Version and UpdatedAtUtc are left to the caller.
        /// </summary>
        private static void ApplyMutable(ApuDefinition target, ApuDefinition source)
        {
            target.Nombre = source.Nombre ?? string.Empty;
            target.Unidad = string.IsNullOrWhiteSpace(source.Unidad) ? "und" : source.Unidad.Trim();
            target.Rendimiento = source.Rendimiento;
            target.GastosGeneralesPct = source.GastosGeneralesPct;
            target.UtilidadPct = source.UtilidadPct;
            target.Totals = source.Totals == null
                ? new ApuTotals()
                : new ApuTotals
                {
                    Materials = source.Totals.Materials,
                    Equipment = source.Totals.Equipment,
                    Labor = source.Totals.Labor,
                    Grand = source.Totals.Grand,
                    NetCost = source.Totals.NetCost,
                    OverheadCostPct = source.Totals.OverheadCostPct,
                    OverheadCostAmount = source.Totals.OverheadCostAmount,
                    ProfitCostPct = source.Totals.ProfitCostPct,
                    ProfitCostAmount = source.Totals.ProfitCostAmount,
                    SaleValue = source.Totals.SaleValue,
                    OverheadSalePct = source.Totals.OverheadSalePct,
                    ProfitSalePct = source.Totals.ProfitSalePct
                };

            target.Materiales = (source.Materiales ?? new List<ApuResourceItem>()).Select(Clone).ToList();
            target.Equipos = (source.Equipos ?? new List<ApuResourceItem>()).Select(Clone).ToList();
            target.ManoDeObra = (source.ManoDeObra ?? new List<ApuResourceItem>()).Select(Clone).ToList();
        }

        /// <summary>
        /// An unset (default) UpdatedAtUtc is replaced with the current time, and Version is
        /// floored at 1. ApplyMutable then overwrites the shared fields and deep-copies the totals
        /// and lists.
        /// </summary>
        private static ApuDefinition Clone(ApuDefinition apu)
        {
            var copy = new ApuDefinition
            {
                Codigo = apu.Codigo ?? string.Empty,
                Nombre = apu.Nombre ?? string.Empty,
                Unidad = string.IsNullOrWhiteSpace(apu.Unidad) ? "und" : apu.Unidad.Trim(),
                Version = Math.Max(1, apu.Version),
                UpdatedAtUtc = apu.UpdatedAtUtc == default(DateTime) ? DateTime.UtcNow : apu.UpdatedAtUtc,
                Rendimiento = apu.Rendimiento,
                GastosGeneralesPct = apu.GastosGeneralesPct,
                UtilidadPct = apu.UtilidadPct
            };

            ApplyMutable(copy, apu);
            return copy;
        }

        /// <summary>
        /// Copies only the eight persisted fields. Defaults, override flags, SourceProductKey and
        /// MaterialSuggestions start fresh on every copy.
        /// </summary>
        private static ApuResourceItem Clone(ApuResourceItem item)
        {
            return new ApuResourceItem
            {
                CatalogId = item.CatalogId,
                Descripcion = item.Descripcion,
                Unidad = item.Unidad,
                Cantidad = item.Cantidad,
                FactorA = item.FactorA,
                FactorB = item.FactorB,
                Extra = item.Extra,
                Total = item.Total
            };
        }

    }
}
