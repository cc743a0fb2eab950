/*
 * Contract for finding document objects by criteria and returning their info records.
 */
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

public interface IObjectSearchService
{
    IReadOnlyList<ObjectInfoDto> Search(ObjectSearchCriteria criteria);
}
