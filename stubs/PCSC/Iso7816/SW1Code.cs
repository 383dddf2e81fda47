// Stand-in for the PCSC.Iso7816 package (not served): the first status byte (SW1) of a card's answer, under the names the callers use.
namespace PCSC.Iso7816
{
    public enum SW1Code : byte
    {
        /// <summary>61: SW2 gives the number of answer bytes still waiting (GET RESPONSE fetches them).</summary>
        NormalDataResponse = 0x61,

        /// <summary>67: wrong length.</summary>
        ErrorWrongLength = 0x67,

        /// <summary>6C: wrong Le; SW2 gives the right one.</summary>
        ErrorP3Incorrect = 0x6C
    }
}
