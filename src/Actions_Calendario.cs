using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Rhino;
using Rhino.Commands;
using NorviLin.Plugin;
using NorviLin.UI;
using NorviLin.UI.Panels;

namespace NorviLin
{
}
namespace NorviLin.Plugin
{
}
