/*
 * Describes a holiday span as the Holiday data contract. Attributes cover required values and
 * simple ranges, and Validate adds the rules that span several fields. Validate checks the year
 * against recurrence, then each day against its real month length, then that the start falls
 * before the end. It returns only the first failure, as one message key tagged with the member
 * names involved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ConfigurationManagementModel;
using XAPI.Models;
using XAPI.Validators;
namespace XAPI.Models
{
	/// <summary>
	/// Represents a holiday with its properties.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Name="Holiday", IsReference=false)]
	public record XHoliday : XAPI.Models.XSnapshot, System.ComponentModel.DataAnnotations.IValidatableObject
	{
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(1, 31)]
		public byte? Day { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(1, 31)]
		public byte? DayEnd { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[XAPI.Serialization.ConverterIgnore()]
		[XAPI.Validators.LongStringAttribute()]
		[XAPI.Validators.PromptWithPlaylistAttribute()]
		public string HolidayPrompt { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		public bool? IsRecurrent { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(1, 12)]
		public byte? Month { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(1, 12)]
		public byte? MonthEnd { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[XAPI.Validators.ShortStringAttribute()]
		public string Name { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[XAPI.Validators.TimeSpanAttribute()]
		public System.TimeSpan? TimeOfEndDate { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[XAPI.Validators.TimeSpanAttribute()]
		public System.TimeSpan? TimeOfStartDate { get; set; }
		
		/// <summary>
		/// Validate requires 0 here for a recurrent holiday and a non-zero year otherwise; the
		/// 0–3000 range alone allows both.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(0, 3000)]
		public ushort? Year { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RequiredAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(0, 3000)]
		public ushort? YearEnd { get; set; }
		
		public System.Collections.Generic.IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> Validate(System.ComponentModel.DataAnnotations.ValidationContext validationContext)
		{
			// Precedence groups this as two cases: non-recurrent (including a null IsRecurrent)
			// with Year 0, or recurrent with any Year other than 0, including null.
			if (IsRecurrent != true && Year == 0 || IsRecurrent == true && Year != 0)
			{
				return new List<ValidationResult>() { new ValidationResult("WARNINGS.XAPI.INVALID", new string[1]{"Year"}) };
			}
			
			if (Year != null && Month != null)
			{
				int? dt = Day;
				// This local shadows the Month property and holds the year passed to DaysInMonth,
				// so the property is reached as this.Month.
				int Month;
				if(this.IsRecurrent != true)
				{
					 Month = Year.Value;
				}
				else
				{
					// 2001 is not a leap year, so a recurrent holiday on 29 February fails:
					// DaysInMonth(2001, 2) gives 28, and Day 29 exceeds it.
					Month = 2001;
				}
				int DayMax = DateTime.DaysInMonth(Month , (int) this.Month.Value);
				if (dt > DayMax)
				{
					return new List<ValidationResult>()
					{
						new ValidationResult("WARNINGS.XAPI.INVALID", new string[1]{"Day"})
					};
				}
			}
			
			// The end day is checked only when YearEnd is above 0, which keeps a zero year away
			// from DaysInMonth, since it throws for years below 1.
			if(YearEnd > 0)
			{
				
				if(MonthEnd!= null)
				{
					int? dt = DayEnd;
					int DayMax = DateTime.DaysInMonth(YearEnd.Value , (int) MonthEnd.Value);
					if (dt > DayMax)
					{
						return new List<ValidationResult>()
						{
							new ValidationResult("WARNINGS.XAPI.INVALID", new string[1]{"DayEnd"})
						};
					}
				}
			}
			
			// Start and end are compared year, then month, then day. A strictly earlier field
			// returns valid, a later one fails, and equality moves on to the next field. For
			// example, 2024-03-31 to 2024-04-01 passes at the months. A comparison with null is
			// false, so null values fall through.
			if(Year > YearEnd)
			{
				return new List<ValidationResult>()
				{
					new ValidationResult("WARNINGS.XAPI.INVALID", new string[2]{"Year", "YearEnd"})
				};
			}
			
			if (Year < YearEnd)
			{
				return new ValidationResult[0];
			}
			
			if(Month > MonthEnd)
			{
				return new List<ValidationResult>()
				{
					new ValidationResult("WARNINGS.XAPI.INVALID", new string[2]{"Month", "MonthEnd"})
				};
			}
			
			if (Month < MonthEnd)
			{
				return new ValidationResult[0];
			}
			
			if (Day > DayEnd)
			{
				return new List<ValidationResult>()
				{
					new ValidationResult("WARNINGS.XAPI.INVALID", new string[2]{"Day", "DayEnd"})
				};
			}
			
			if (Day < DayEnd)
			{
				return new ValidationResult[0];
			}
			
			// Times are compared only when the dates are equal. A start after the end fails, and
			// so do equal times other than midnight: 10:00 to 10:00 fails, while 00:00 to 00:00
			// passes.
			if(TimeOfStartDate > TimeOfEndDate || (TimeOfStartDate == TimeOfEndDate && TimeOfStartDate != null && TimeOfStartDate != new TimeSpan(0,0,0)))
			{
				return new List<ValidationResult>()
				{
					new ValidationResult("WARNINGS.XAPI.INVALID", new string[2]{"TimeOfStartDate", "TimeOfEndDate"})
				};
			}
			return new ValidationResult[0];
		}
	}
}
