// Not a library of its own: hands the 7-zip names that MainWindow uses
// (namespace SevenZip) on to the SharpSevenZip package, which has the same members.
global using SevenZipBase = SharpSevenZip.SharpSevenZipBase;
global using SevenZipExtractor = SharpSevenZip.SharpSevenZipExtractor;
global using SharpSevenZip.EventArguments;

namespace SevenZip
{
}
