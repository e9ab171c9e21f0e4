namespace PRINODOR.ExceptionManagement.Classes {internal class NamespaceDoc{}}
