using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

// 一般情報は以下の属性セットをとおして制御されます。
// アセンブリに関連付けられている情報を変更するには、
// これらの属性値を変更してください。
[assembly: AssemblyVersion("3.0.10.0")]
[assembly: AssemblyTitle("Tacho.CardReader.Remoting.Protocol")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("Tacho.CardReader.Remoting.Protocol")]
[assembly: AssemblyCopyright("Copyright ©  2018-01-19 22:19:57")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// ComVisible を false に設定すると、その型はこのアセンブリ内で COM コンポーネントから 
// 参照不可能になります。COM からこのアセンブリ内の型にアクセスする場合は、
// その型の ComVisible 属性を true に設定してください。
[assembly: ComVisible(false)]
[assembly: Guid("6da680e9-d190-4cb1-b151-133956b7ce2b")]
