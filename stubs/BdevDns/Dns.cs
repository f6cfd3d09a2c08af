// Stand-in for the Bdev.Net.Dns resolver: a request's questions are sent to the DNS server given
// to Lookup through the DnsClient package, and its A and MX answers come back as Bdev's records.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace Bdev.Net.Dns
{
	public enum DnsType
	{
		ANAME = 1,
		A = 1,
		MX = 15
	}

	public enum DnsClass
	{
		IN = 1
	}

	public class Question
	{
		public Question( string domain, DnsType type, DnsClass cls )
		{
			Domain = domain;
			Type = type;
			Class = cls;
		}

		public string Domain { get; private set; }
		public DnsType Type { get; private set; }
		public DnsClass Class { get; private set; }
	}

	public class Request
	{
		internal readonly List<Question> Questions = new List<Question>();

		public void AddQuestion( Question question )
		{
			Questions.Add( question );
		}
	}

	public abstract class RecordBase
	{
	}

	public class ANameRecord : RecordBase
	{
		public IPAddress IPAddress { get; internal set; }

		public override string ToString()
		{
			return IPAddress.ToString();
		}
	}

	public class MXRecord : RecordBase
	{
		public string DomainName { get; internal set; }
		public int Preference { get; internal set; }

		public override string ToString()
		{
			return DomainName;
		}
	}

	public class Answer
	{
		public DnsType Type { get; internal set; }
		public RecordBase Record { get; internal set; }
	}

	public class Response
	{
		public Answer[] Answers { get; internal set; }
	}

	public static class Resolver
	{
		/// <summary>The answers of the DNS server to the request's questions.</summary>
		public static Response Lookup( Request request, IPAddress dnsServer )
		{
			LookupClient client = new LookupClient( new LookupClientOptions( new NameServer( dnsServer, 53 ) ) { UseCache = false, Retries = 1, Timeout = TimeSpan.FromSeconds( 3 ), ThrowDnsErrors = false } );
			List<Answer> answers = new List<Answer>();
			foreach( Question question in request.Questions )
			{
				IDnsQueryResponse response = client.Query( question.Domain, question.Type == DnsType.MX ? QueryType.MX : QueryType.A );
				foreach( DnsResourceRecord record in response.Answers )
				{
					if( record is ARecord )
						answers.Add( new Answer { Type = DnsType.A, Record = new ANameRecord { IPAddress = ( ( ARecord ) record ).Address } } );
					else if( record is MxRecord )
						answers.Add( new Answer { Type = DnsType.MX, Record = new MXRecord { DomainName = ( ( MxRecord ) record ).Exchange.Value.TrimEnd( '.' ), Preference = ( ( MxRecord ) record ).Preference } } );
				}
			}
			return new Response { Answers = answers.ToArray() };
		}
	}
}
