// Stands in for the maker's licence key decoder (GFD.Decoder): it cannot be had here, so it refuses every key.
using System;

namespace GFD
{
    public class Decoder
    {
        private int _productId;

        public bool Init(int productId)
        {
            _productId = productId;
            return true;
        }

        public bool Decode(string key)
        {
            return false;
        }

        // No key is decoded, so no field, flag or date is read from one.
        public int GetNum(int field)
        {
            return 0;
        }

        public bool IsFlagSet(int flag)
        {
            return false;
        }

        public bool GetEvaluation()
        {
            return false;
        }

        public int GetEvaluationPeriod()
        {
            return 0;
        }

        public int GetMaintenanceMonths()
        {
            return 0;
        }

        public bool IsNfr()
        {
            return false;
        }

        public int GetPurchaseYear()
        {
            return DateTime.MinValue.Year;
        }

        public int GetPurchasemonth()
        {
            return DateTime.MinValue.Month;
        }

        public int GetPurchaseday()
        {
            return DateTime.MinValue.Day;
        }
    }
}
