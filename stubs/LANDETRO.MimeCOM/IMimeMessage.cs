// Stands in for the GF_MIME engine's COM message interface (LANDETRO.MimeCOM.IMimeMessage).
namespace LANDETRO.MimeCOM
{
    public interface IMimeMessage
    {
    }
}
