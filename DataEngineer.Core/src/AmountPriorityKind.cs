/*
 * Seven amount-priority choices, each pinned to a fixed value from zero to six.
 */
namespace DataEngineer.Core;

public enum AmountPriorityKind
{
    MalHizmetTutari = 0,
    UrunHizmetTutari = 1,
    ToplamTutar = 2,
    KdvsizMatrah = 3,
    LinesExcludingUnitPrice = 4,
    LinesIncludingUnitPrice = 5,
    Custom = 6
}
