namespace PRINODOR.ExceptionManagement {internal class NamespaceDoc{}}
