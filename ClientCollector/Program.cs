/*
 * Reads commands from standard input one line at a time, splits each line on spaces and dispatches
 * on the first word to a call on a single shared NETClient, printing the result. Each command
 * checks that it has an argument and prints "Notnull" if it does not. Unknown commands are
 * ignored. The loop has no exit, so the program runs until the process stops or an exception
 * escapes.
 */
using ApiServer.ApiStruct;
using DataClient;
using DataClient.Struct;
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace ClientCollector
{
	class Program
	{
		static async Task Main(string[] args)
		{
			// The first line is read before the loop and each later one at the loop's end, so
			// every pass handles the line read just before it.
			var line = Console.ReadLine();
			var words = line.Split(' ');
			var client = new NETClient();
			while (true)
			{
				// Splitting on single spaces means "dataCheck  x" yields an empty second word,
				// which then counts toward words.Length.
				switch (words[0])
				{
					case "dataCheck":
						{
							if (words.Length > 1)
							{
								string Log;
								DateTime? DateAndTime;
								if (words.Length == 1)
								{
									Log = "null";
									DateAndTime = null;
								}
								else
								{
									// With two words, words[1] is parsed as a date. With three,
									// words[1] becomes Log and words[2] is parsed. More words
									// throw. DateTime.Parse throws on text it cannot read, and
									// nothing here catches either exception.
									switch (words.Length)
									{
										case 2:
											Log = "null";
											DateAndTime = DateTime.Parse(words[1]);
											break;
										case 3:
											Log = words[1];
											DateAndTime = DateTime.Parse(words[2]);
											break;
										default:
											throw new IndexOutOfRangeException();
									}

								}

								// Only words[1] is sent, so with three words the value stored in
								// Log is the one checked.
								bool dataCheck = await client.IsDataContain(words[1]);
								Console.WriteLine(dataCheck);
							}
							else
							{
								Console.WriteLine("Notnull");
							}
							break;
						}
					case "dataCreate":
						{
							if (words.Length > 1)
							{
								string Log;
								DateTime? DateAndTime;
								if (words.Length == 1)
								{
									Log = null;
									DateAndTime = null;
								}
								else
								{
									switch (words.Length)
									{
										case 2:
											Log = null;
											DateAndTime = DateTime.Parse(words[1]);
											break;
										case 3:
											Log = words[1];
											DateAndTime = DateTime.Parse(words[2]);
											break;
										default:
											throw new IndexOutOfRangeException();
									}

								}


								// As with dataCheck, words[1] alone is passed, whether it was read
								// as a date or as Log.
								var dataCreate = await client.CreateData(words[1]);
								Console.WriteLine(dataCreate);
							}
							else
							{
								Console.WriteLine("Notnull");
							}
							break;
						}
					case "pasportCheck":
						{
							if (words.Length > 1)
							{
								string Log;
								DateTime? DateAndTime;
								if (words.Length == 1)
								{
									Log = "null";
									DateAndTime = null;
								}
								else
								{
									switch (words.Length)
									{
										case 2:
											Log = "null";
											DateAndTime = DateTime.Parse(words[1]);
											break;
										case 3:
											Log = words[1];
											DateAndTime = DateTime.Parse(words[2]);
											break;
										default:
											throw new IndexOutOfRangeException();
									}

								}

								bool pasportCheck = await client.CheckPasport(words[1]);
								Console.WriteLine(pasportCheck);
							}
							else
							{
								Console.WriteLine("Notnull");
							}
							break;
						}
					case "pasportCreate":
						{
							if (words.Length > 1)
							{
								string Log;
								DateTime? DateAndTime;
								if (words.Length == 1)
								{
									Log = null;
									DateAndTime = null;
								}
								else
								{
									switch (words.Length)
									{
										case 2:
											Log = null;
											DateAndTime = DateTime.Parse(words[1]);
											break;
										case 3:
											Log = words[1];
											DateAndTime = DateTime.Parse(words[2]);
											break;
										default:
											throw new IndexOutOfRangeException();
									}

								}

								// Copies every word after the command into s, keeping order; j
								// trails i by one, so "pasportCreate a b" gives s = {a, b}.
								string[] s = new string[words.Length - 1];
								int i = 0;
								int j = 0;
								while(i< words.Length)
								{
									if(i==0)
									{
										i++;
										continue;
									}    
									else
									{
										s[j] = words[i];
										j++;
										i++;
									}
								}
								// Reached only after the parsing above succeeds, so s holds one or
								// two words here.
								Pasport pasport = new Pasport(s);
								var pasportCreate = await client.CreatePasport(pasport);
								Console.WriteLine(pasportCreate);
							}
							else
							{
								Console.WriteLine("Notnull");
							}
							break;
						}
					// Unrecognised commands do nothing and the loop moves straight on to the next
					// line.
					default:
						{

							break;
						}

				}
				line = Console.ReadLine();
				words = line.Split(' ');
			}
		}
	}
}
