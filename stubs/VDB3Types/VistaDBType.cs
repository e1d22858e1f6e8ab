// Stand-in for the newer engine's column type enum, which the project does not ship: only its
// names and values are used, to name a converted column's type code in the migration script.
// The names and codes are exactly those that ColumnStructure's MapTypeNameToGenericSqlType adds.
namespace VistaDB
{
    public enum VistaDBType
    {
        Char = 1,
        NChar = 2,
        VarChar = 3,
        NVarChar = 4,
        Text = 5,
        NText = 6,
        TinyInt = 8,
        SmallInt = 9,
        Int = 10,
        BigInt = 11,
        Real = 12,
        Float = 13,
        Decimal = 14,
        Money = 15,
        SmallMoney = 16,
        Bit = 17,
        DateTime = 19,
        Image = 20,
        VarBinary = 21,
        UniqueIdentifier = 22,
        SmallDateTime = 23,
        Timestamp = 24,
        Unknown = 31
    }
}
