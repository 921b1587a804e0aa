/*
 * Pairs a CLR type name with a database column type name; both are fixed after construction.
 */
namespace DynORM.TypeMappingSubsystem
{
    public class TypeMapping
    {
        public TypeMapping(string clrName, string dbmsName)
        {
            CLRName = clrName;
            DBMSName = dbmsName;
        }

        public string CLRName { get; private set; }
        public string DBMSName { get; private set; }
    }
}
