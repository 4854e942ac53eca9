/*
 * Loads the Parameters section of parameters.xml on the first Get and caches it for later key
 * lookups.
 */
using System.Collections;

namespace ParametersControl
{
	static class Parameters
	{
		private static IDictionary _dic;

		public static string Get(string key)
		{
			if (_dic == null)
			{
				_dic = DictionaryFactory.Load("parameters.xml", "Parameters");
			}

			return (string)_dic[key];
		}
	}
}
