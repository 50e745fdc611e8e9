namespace Cyteza.cEMI
{
	/// <summary>
	/// One cEMI frame (message code, additional info, service information).
	/// </summary>
	public class cEmiTelegram
	{
		public byte[] Data = new byte[0];
	}

	/// <summary>
	/// The cEMI part of a KNXnet/IP frame; Data and cEmiTel are two views of the same frame.
	/// </summary>
	public class cEmiData
	{
		public cEmiTelegram cEmiTel = new cEmiTelegram();

		public byte[] Data
		{
			get { return cEmiTel.Data; }
			set { cEmiTel.Data = value; }
		}

		public cEmiTelegram GetcEmiTelegram()
		{
			return cEmiTel;
		}
	}
}
