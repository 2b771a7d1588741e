using System;
namespace WelsaLor.Utilities
{
    /// <summary>
    /// Computes and checks a single decimal check digit from the digit table below.
    /// </summary>
    public class CheckDigit
    {
        string table =
			//        0 1 2 3 4 5 6 7 8 9
			/*0*/	 "0317598642"+
			/*1*/	 "7092154863"+
			/*2*/	 "4206871359"+
			/*3*/	 "1750983426"+
			/*4*/	 "6123045978"+
			/*5*/	 "3674209581"+
			/*6*/	 "5869720134"+
			/*7*/	 "8945362017"+
			/*8*/	 "9438617205"+
			/*9*/	 "2581436790";

        /// <summary>
		/// Damm and Verhoeff algorithm
		/// </summary>
        CheckType type;
        /// <summary>Select algorithm type, default is "Damm".</summary>
        /// <param name="type"></param>
		public CheckDigit(CheckType type = CheckType.Damm)
		{
            this.type = type;
        }
        /// <summary>
		/// Validate the check
		/// </summary>
		/// <param name="check"></param>
		/// <returns>'0' if check does not result in an error</returns>
		private char Lookup(string check)
		{
			char ret = '0';
			for(int i=0;i<check.Length;++i)
			{
				int index=check[i]-'0';
				if(index<0||index>9)throw new InvalidOperationException();
				// The row is the running digit and the column the next input digit; the cell
				// becomes the new running digit.
				ret=table[index+(ret-'0')*10];
			}
			return ret;
		}
        /// <summary>
		/// Add digit check at check position
		/// </summary>
		/// <param name="number"></param>
		/// <param name="checkPos"></param>
        public string Check(string number, int checkPos)
        {
	        return number.Substring(0,checkPos)+new string(Lookup(number),1)+number.Substring(checkPos);
        }

        /// <summary>
		/// Check if number is valid
		/// </summary>
		/// <param name="number"></param>
		/// <returns>True if valid</returns>
		public bool IsValid(string number)
		{
			// A number that already holds its check digit comes out at '0'.
			return Lookup(number)=='0';
		}
	}
}
