using System;
using System.Linq;
using MELMELIN.Comms;
using System.IO.Ports;
using System.Net.Sockets;
using MELMELIN.Events;
using MELMELIN.SmartCurrency;
using System.Resources;

namespace MELMELIN
{
    /// <summary>
    /// Static class containing methods and algorithms used to determine note payouts and fills
    /// </summary>
    static class ValueSplit
    {
        /// <summary>
        /// Initiates code to calculate denomination and value splits for a noteValue amount, with a priority for the lowest values.
        /// </summary>
        internal static bool CalculateSplit(Denomination[] currAssign, uint value, string countryCode)
        {
            // Clearing first matters because strategies accumulate into Split. It also means that
            // if every strategy fails, the splits are zero on return.
            ClearSplit(currAssign);
            // A zero amount needs no notes and succeeds with all splits at zero.
            if (value == 0)
            {
                return true;                
            }

            // Strategies run from simplest to most involved; the first one that covers the whole
            // amount wins. Each failed attempt is cleared before the next one, except where a
            // partial result is deliberately reused.
            if (DoSplitGreedy(currAssign, value, countryCode, true))
            {
                return true;
            }
            ClearSplit(currAssign);

            if (DoSplitGreedyRemainderMultipleOfNext(currAssign, value, countryCode))
            {
                return true;
            }
            ClearSplit(currAssign);

            if (DoSplitModulus(currAssign, value, countryCode, true))
            {
                return true;
            }

            // Splits from the failed modulus attempt are kept on purpose. The part they leave
            // uncovered is then tried greedily on top of them.
            if (PartialSplitArray(currAssign))
            {
                uint remainder = value;

                // The remainder is uint arithmetic, so it relies on the kept splits never
                // totalling more than value.
                for (uint i = 0; i < currAssign.Length; i++)
                {
                    remainder -= currAssign[i].Split * currAssign[i].Value;
                }
                if (GreedySplitRemainder(currAssign, remainder, countryCode))
                {
                    return true;
                }
            }
            ClearSplit(currAssign);

            // Greedy without the stock limit, then RectifyCounts caps each split to Stored and
            // returns the uncovered amount, which is filled greedily. The && order matters because
            // the rectify step runs only when the uncapped split succeeded.
            if (DoSplitGreedy(currAssign, value, countryCode, false) && GreedySplitRemainder(currAssign, RectifyCounts(currAssign, value, countryCode), countryCode))
            {
                return true;
            }
            ClearSplit(currAssign);

            if (DoSplitModulus(currAssign, value, countryCode, false) && GreedySplitRemainder(currAssign, RectifyCounts(currAssign, value, countryCode), countryCode))
            {
                return true;
            }
            ClearSplit(currAssign);

            //Check for a single denomomination split, by starting at the top of the array. If that fails return false.
            return TrySingleSplit(currAssign, value, countryCode);
        }

        /// <summary>
        /// Greedy split algorithm
        /// </summary>
        private static bool DoSplitGreedy(Denomination[] currAssign, uint value, string countryCode, bool checkLevel)
        {
            //Start with the largest denomination values
            for (int i = currAssign.Length - 1; i >= 0; i--)
            {
                if (String.Compare(currAssign[i].CountryCode, countryCode) == 0)
                {
                    //value divided by the denomination, int division rounds down
                    uint count = value / currAssign[i].Value;
                    // A zero count leaves Split at zero, and the amount passes unchanged to the
                    // next lower denomination.
                    if (count > 0)
                    {
                        currAssign[i].Split = count;
                        //Checks to see whether the split is higher than what the recyclers holds.
                        if (checkLevel && (currAssign[i].Split >= currAssign[i].Stored))
                        {
                            currAssign[i].Split = currAssign[i].Stored;
                        }
                        value -= currAssign[i].Split * currAssign[i].Value;
                        if (value == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Greedy split algorithm with a twist. Designed to only fail if split not possible. Can be used for recycler systems that lack higher denominations.
        /// Functions as a conventional greedy split algorithm until stage two of the denomination package.
        /// Stage two of the split will check to see whether the remainder value will be a multiple of the next lowest denomination.
        /// If that is the case, the value that will leave the remainder a multiple of the lower denomination will be split instead.
        /// If the remainder is split by the next algorithm (modulus) it is split by the stored count, rather than the standard count.
        /// </summary>

        private static bool DoSplitGreedyRemainderMultipleOfNext(Denomination[] currAssign, uint value, string countryCode)
        {
            for (int i = currAssign.Length - 1; i >= 0; i--)
            {
                //only process denominations of the requested type. This allows for two dispensor types in the SMART Hopper version of this method.
                if ((String.Compare(currAssign[i].CountryCode, countryCode) == 0))
                {
                    uint count = value / currAssign[i].Value;
                    if (count > 0)
                    {
                        currAssign[i].Split = count;
                        if (currAssign[i].Split >= currAssign[i].Stored)
                        {
                            currAssign[i].Split = currAssign[i].Stored;
                        }
                        // The index 0 entry has no lower neighbour to test against, so it takes
                        // the plain greedy count.
                        if (i >= 1)
                        {
                            uint RemainderToSplitAmount;
                            uint greaterDenomVal = currAssign[i].Value;
                            uint lesserDenomVal = currAssign[i - 1].Value;
                            uint denomGcd = gcd(greaterDenomVal, lesserDenomVal);
                            // Backing off more than greater/gcd notes cannot give a new remainder
                            // class modulo the lower value, so the search stops there. It is also
                            // limited by the stock.
                            uint maxDenomLimit = greaterDenomVal / denomGcd;
                            if (maxDenomLimit > currAssign[i].Stored)
                            {
                                maxDenomLimit = currAssign[i].Stored;     // This one has fewer denominations
                            }

                            for (RemainderToSplitAmount = 0; RemainderToSplitAmount <= maxDenomLimit && RemainderToSplitAmount <= currAssign[i].Split; RemainderToSplitAmount++)
                            {
                                if ((value - ((currAssign[i].Split - RemainderToSplitAmount) * currAssign[i].Value)) % currAssign[i - 1].Value == 0)
                                {
                                    break;
                                }
                            }

                            // If no back-off inside the limit works, the search ends past the
                            // limit or the split, and the split is left unchanged.
                            if (RemainderToSplitAmount <= maxDenomLimit && RemainderToSplitAmount <= currAssign[i].Split)
                            {
                                currAssign[i].Split -= RemainderToSplitAmount;
                            }
                        }
                        value -= currAssign[i].Split * currAssign[i].Value;
                        if (value == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Most complex algorithm. attempts to split the banknote value using the modulus math
        /// </summary>
        private static bool DoSplitModulus(Denomination[] currAssign, uint value, string countryCode, bool checkLevel)
        {

            uint loopCounter = 0;

            //starting at the first element, checks through until a stall occurs. A stall occurs when there is a remainder.
            for (; loopCounter < currAssign.Length - 1; loopCounter++)
            {
                //if the denomination is one we are dealing with
                if ((String.Compare(currAssign[loopCounter].CountryCode, countryCode) == 0) && (String.Compare(currAssign[loopCounter + 1].CountryCode, countryCode) == 0))
                {
                    uint recValPreviousDenom = currAssign[loopCounter + 1].Value;
                    uint recValDenom = currAssign[loopCounter].Value;
                    // Example: value 70 with 20 next to 10: 70 % 20 = 10 and 10 % 10 = 0, so this
                    // takes 1x10 and leaves 60.
                    if (value % recValPreviousDenom % recValDenom == 0)
                    {
                        //Split denomination to the modulus
                        uint spillValue = (value % recValPreviousDenom) / recValDenom;
                        if (!checkLevel || spillValue <= currAssign[loopCounter].Stored)
                        {
                            currAssign[loopCounter].Split = spillValue;
                        }
                    }
                    else
                    {
                        //Check for split
                        uint numDenoms;
                        // At most next/gcd notes need trying before the remainder pattern repeats;
                        // the count is also limited by the stock and by value / this value.
                        uint gcdCount = recValPreviousDenom / gcd(recValPreviousDenom, recValDenom);
                        if (checkLevel && gcdCount > currAssign[loopCounter].Stored)
                        {
                            gcdCount = currAssign[loopCounter].Stored;
                        }
                        // Adjust count not to exceed maximum possible stack
                        if (gcdCount > value / recValDenom)
                        {
                            gcdCount = value / recValDenom; // integer division is required here
                        }

                        for (numDenoms = 0; numDenoms <= gcdCount; numDenoms++)
                        {
                            // If no count in range works, Split stays as it was (zero after
                            // clearing), and the amount is passed on unchanged.
                            if ((value - (numDenoms * recValDenom)) % recValPreviousDenom == 0)
                            {
                                currAssign[loopCounter].Split = numDenoms;
                                break;
                            }
                        }
                    }

                    //Split the largest denomination first
                    value -= currAssign[loopCounter].Split * currAssign[loopCounter].Value;
                }
            }

            uint lastStoredDenom = 0;
            uint i;

            //Find the Max value and then split this one
            for (i = 0; i < currAssign.Length - 1; i++)
            {
                // Searches from the top for the largest matching denomination. Index 0 is never
                // examined by this loop, so lastStoredDenom stays 0 if nothing above it matches.
                if (String.Compare(currAssign[currAssign.Length - (1 + i)].CountryCode, countryCode) == 0)
                {
                    lastStoredDenom = (uint)(currAssign.Length - 1) - i;
                    break;
                }
            }
            uint denom = currAssign[lastStoredDenom].Value;

            // The final stage succeeds only if this single denomination covers what is left
            // exactly and, with checkLevel, the stock is enough.
            if (value % denom == 0)
            {
                uint spill = value / denom;

                if (checkLevel && spill > currAssign[lastStoredDenom].Stored)
                {
                    spill = currAssign[lastStoredDenom].Stored;
                }
                currAssign[lastStoredDenom].Split = spill;
                value -= (spill * denom);


            }

            if (value == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// greatest common (denominator) divisor algorithm. Uses Euclidean algorithm
        /// </summary>

        private static uint gcd(uint u1, uint u2)
        {
            for (uint remainder = u1 % u2; remainder != 0; remainder = u1 % u2)
            {
                u1 = u2;
                u2 = remainder;
            }
            return u2;
        }

        /// <summary>
        /// Checks through each denomination value in the array and finds out whether it is zero or not.
        /// </summary>
        private static bool PartialSplitArray(Denomination[] currAssign)
        {
            //if one is not empty returns true
            for (uint i = 0; i < currAssign.Length; i++)
            {
                if (currAssign[i].Split != 0)
                {
                    return true;
                }
            }
            //none are not empty - returns false
            return false;
        }

        /// <summary>
        /// takes the remainder from one of these methods and splits as basic greedy method.
        /// </summary>
        private static bool GreedySplitRemainder(Denomination[] currAssign, uint remainder, string countryCode)
        {
            //start with the largest denomination
            for (int i = currAssign.Length - 1; i >= 0; i--)
            {
                //ensure we are processing the right storage unit
                if ((String.Compare(currAssign[i].CountryCode, countryCode) == 0))
                {
                    //count is calculated by the remainder divided by the denomination
                    uint count = remainder / currAssign[i].Value;
                    if (count > 0)
                    {
                        if (currAssign[i].Split + count > currAssign[i].Stored)
                        {
                            count = currAssign[i].Stored - currAssign[i].Split;
                        }
                        currAssign[i].Split += count;
                        remainder -= count * currAssign[i].Value;
                        if (remainder == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Not complex method in practice to check that splits do not exceed what the recyclers actually hold.
        /// </summary>
        private static uint RectifyCounts(Denomination[] currAssign, uint value, string countryCode)
        {
            for (uint i = 0; i < currAssign.Length; i++)
            {
                if ((String.Compare(currAssign[i].CountryCode, countryCode) == 0))
                {
                    if (currAssign[i].Split > currAssign[i].Stored)
                    {
                        currAssign[i].Split = currAssign[i].Stored;
                    }
                    value -= currAssign[i].Split * currAssign[i].Value;
                }
            }
            return value;
        }

        /// <summary>
        /// Method to check if a single denomination split is possible. such as a single bank not in a two bank system.
        /// </summary>
        private static bool TrySingleSplit(Denomination[] currAssign, uint value, string countryCode)
        {
            for (int i = currAssign.Length - 1; i >= 0; i--)
            {
                if ((String.Compare(currAssign[i].CountryCode, countryCode) == 0))
                {
                    uint recVal = currAssign[i].Value;
                    uint stored = currAssign[i].Stored;

                    if (value % recVal == 0 && value/recVal <= stored)
                    {
                        currAssign[i].Split = value / recVal;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks down from the top and swaps lower notes for one higher note while stock allows,
        /// which reduces the note count. Example: 2x20 plus 1x10 becomes 1x50. The index is held in
        /// place after a merge so the same denomination can merge again.
        /// </summary>
        private static void RemergeSplits(Denomination[] currAssign)
        {
            uint count = (uint)currAssign.Length - 1;

            while (count != 0)
            {
                bool wasStored = true;
                if (currAssign[count].Stored > currAssign[count].Split)
                {
                    // The three-level merge needs two lower neighbours of the same currency, hence
                    // count > 1.
                    if (count > 1 && string.Compare(currAssign[count - 1].CountryCode, currAssign[count].CountryCode) == 0 && string.Compare(currAssign[count - 2].CountryCode, currAssign[count].CountryCode) == 0)                    {
                        uint mod = currAssign[count].Value % currAssign[count - 1].Value;
                        if (mod % currAssign[count - 2].Value == 0)
                        {
                            uint currSplit = currAssign[count].Value / currAssign[count - 1].Value;
                            uint prevSplit = mod / currAssign[count - 2].Value;

                            if (currAssign[count - 1].Split >= currSplit &&
                            currAssign[count - 2].Split >= prevSplit &&
                            currAssign[count].Split + 1 <= currAssign[count].Stored)
                            {
                                currAssign[count - 2].Split -= prevSplit;
                                currAssign[count - 1].Split -= currSplit;
                                currAssign[count].Split++;
                                wasStored = false;
                            }
                        }
                    }
                    else if (currAssign[count].Value % currAssign[count - 1].Value == 0 && String.Compare(currAssign[count-1].CountryCode, currAssign[count].CountryCode) == 0)
                    {
                        uint prevSplit = currAssign[count].Value / currAssign[count - 1].Value;
                        if (currAssign[count - 1].Split >= prevSplit && currAssign[count].Split + 1 <= currAssign[count].Stored)
                        {
                            currAssign[count - 1].Split -= prevSplit;
                            currAssign[count].Split++;
                            wasStored = false;
                        }
                    }
                }
                if (wasStored)
                {
                    count--;
                }
            }
        }




        /// <summary>
        /// internal method clears the the split array
        /// </summary>
        private static void ClearSplit(Denomination[] currAssign)
        {
            // Resets every entry, including other currencies, so no stale split from an earlier
            // call survives.
            foreach (Denomination denom in currAssign)
            {
                denom.Split = 0;
            }
        }
    }
}
