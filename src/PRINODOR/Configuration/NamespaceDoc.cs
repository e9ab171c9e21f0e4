namespace PRINODOR.Configuration  {internal class NamespaceDoc{}}
