/*
 * A message naming one available application by its ApplicationName.
 */
namespace Updates.Common
{
    public class WSAplicacaoDisponivel
    {
        public string ApplicationName { get; set; }
    }
}
