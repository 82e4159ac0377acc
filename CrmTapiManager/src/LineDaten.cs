/*
 * Holds one line's state: its attached clients, starting with the client given to the constructor,
 * its calls keyed by call identity, and flags and strings that start false or empty.
 */
using System.Collections.Generic;

namespace CrmTapiManager
{
	public struct LineDaten
	{
		public List<ClientKey> Clients;
		public SortedList<string, TapiCall> Calls;  //Key = CallIdentity
		public bool outcallReconnected;
		public string direction;
		public string redirectNumber;

		//for license
		public bool licensed;

		public LineDaten(ClientKey client)
		{
			Clients = new List<ClientKey>() { client };
			Calls = new SortedList<string, TapiCall>();
			outcallReconnected = false;
			direction = string.Empty;
			redirectNumber = string.Empty;

			//for license
			licensed = false;
		}
	}
}
