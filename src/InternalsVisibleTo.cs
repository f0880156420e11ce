using System.Runtime.CompilerServices;

//Тесты и стенд-хост (stubs/ExcelHost) обращаются к внутренним членам надстройки (Globals, параметры клиента)
[assembly: InternalsVisibleTo("ElveBex.Tests")]
[assembly: InternalsVisibleTo("ExcelHost")]
