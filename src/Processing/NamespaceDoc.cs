namespace PRINODOR.ExceptionManagement.Processing { internal class NamespaceDoc{} }
