/*
 * Holds one competitor's line in an event result as immutable strings plus a delete flag, and
 * gives it value equality. Two instances with the same place, lane, BIB, mark and flag compare
 * equal and produce the same hash, so they can be compared or deduplicated in sets and
 * dictionaries.
 */
using System;

namespace WelmeTia.Omega.Data.Models.Results
{
    public class CompetitorResult : IEquatable<CompetitorResult>
    {
        public string Place { get; private set; }
        public string Lane { get; private set; }
        public string BIB { get; private set; }
        public string Mark { get; private set; }
        public bool Delete { get; private set; }

        /// <summary>
        /// Stores the values as given; null strings are allowed, and both equality and hashing
        /// handle them.
        /// </summary>
        public CompetitorResult(string place, string lane, string bib, string mark, bool delete)
        {
            Place = place;
            Lane = lane;
            BIB = bib;
            Mark = mark;
            Delete = delete;
        }

        public bool Equals(CompetitorResult other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other)) 
                return true;
            // string.Equals counts two nulls as equal and compares ordinally and case-sensitively,
            // so "1" and " 1" differ.
            return string.Equals(Place, other.Place) && string.Equals(Lane, other.Lane) &&
                   string.Equals(BIB, other.BIB) && string.Equals(Mark, other.Mark) && Delete.Equals(other.Delete);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // An exact type check is used rather than is, so an instance of a derived type never
            // equals a base instance even when every field matches.
            if (obj.GetType() != GetType())
                return false;

            return Equals((CompetitorResult) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing in a checked
            // build.
            unchecked
            {
                var hashCode = (Place != null ? Place.GetHashCode() : 0);
                // Each step multiplies the running value by 397 before XOR-ing in the next field,
                // so swapping the Place and Lane values usually changes the hash; a null field
                // contributes 0.
                hashCode = (hashCode*397) ^ (Lane != null ? Lane.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (BIB != null ? BIB.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Mark != null ? Mark.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ Delete.GetHashCode();
                return hashCode;
            }
        }
    }
}
