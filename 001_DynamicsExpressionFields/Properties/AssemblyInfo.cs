using System.Reflection;

[assembly: AssemblyTitle("DynamicsExpressionFields")]
[assembly: AssemblyVersion("1.0.0.0")]
