using MicroIO.Core.Types;
using System.Collections.Generic;

namespace Updates.Common
{
    /// <summary>
    /// The queries and tasks pending for an establishment, each its id and its text.
    /// </summary>
    public class PedidosEstablecimento
    {
        public List<CKeyValue<long, string>> Queries { get; set; } = new List<CKeyValue<long, string>>();

        public List<CKeyValue<long, string>> Tasks { get; set; } = new List<CKeyValue<long, string>>();
    }
}
