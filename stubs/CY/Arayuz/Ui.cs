// Stand-in for the shared shell CY (CY.Arayuz): placeholder; the Ui helpers are written in this file.
namespace CY.Arayuz;

public static class Ui
{
}
