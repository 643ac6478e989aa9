/*
 * Bundles one race's data into small nested holder classes that the Race constructor receives
 * already built. The constructor rejects a null for any of its five object arguments, but the
 * public setters accept anything afterwards. RaceTime turns a count of seconds since the Unix
 * epoch into a DateTime. RaceSortOrder keeps five sort ranks in a dictionary under fixed string
 * keys.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class Race  
{
	public Race( int id, RaceCompetitionProperties competitionProperties, RaceBoatProperties boatProperties, RaceTime raceTime, RaceStatus status, RaceSortOrder order)
	{

		// Each check throws ArgumentException rather than ArgumentNullException, so callers
		// catching the base type see both kinds of argument error.
		if( null == competitionProperties ) {
			throw new System.ArgumentException("RaceCompetitionProperties must not be null!");
		}
		if( null == boatProperties ) {
			throw new System.ArgumentException("RaceBoatProperties must not be null!");
		}
		if( null == raceTime ) {
			throw new System.ArgumentException("RaceTime must not be null!");
		}
		if( null == status ) {
			throw new System.ArgumentException("RaceStatus must not be null!");
		}
		if( null == order ) {
			throw new System.ArgumentException("RaceSortOrder must not be null!");
		}
					
		Id = id;	   
		CompetitionProperties = competitionProperties; 
		BoatProperties 		  = boatProperties; 
		Time = raceTime; 
		Status = status; 
		Order = order;
	}

    public int Id { get; set; }
    public RaceBoatProperties BoatProperties { get; set; }
    public RaceCompetitionProperties CompetitionProperties { get; set; }
    public RaceTime Time { get; set; }
    public RaceStatus Status { get; set; }
    public RaceSortOrder Order { get; set; }

    public class RaceCompetitionProperties {
    	
    	public RaceCompetitionProperties(string code, string kind, string name, string gender, string location, string course) 
		{
			Code = code; 
			Kind = kind; 
			Name = name; 
			Gender = gender; 
			Location = location; 
			Course = course; 
		}

   		public string Code { get; set; }
    	public string Kind { get; set; }
    	public string Name { get; set; }
		public string Gender { get; set; }
    	public string Location { get; set; }
    	public string Course { get; set; }
    }

    public class RaceBoatProperties {


        public RaceBoatProperties(string boatClass) 
		{ 
			this.BoatClass = boatClass;
		}

        public string BoatClass { get; set; }
    }

    public class RaceStatus  {
    	
    	public RaceStatus(string status, string statusImg, bool locked) 
		{ 
			Status = status; 
			StatusImg = statusImg; 
			Locked = locked; 
		}

    	public string Status { get; set; }
    	public string StatusImg { get; set; }
    	public bool Locked { get; set; }
    }

    /// <summary>
    /// Both values are whole seconds held in int, so dates and durations carry no sub-second part.
    /// </summary>
    public class RaceTime {        
        public RaceTime(int dateInSec, int durationInSec) 
		{
			DateInSec = dateInSec;
			DurationInSec = durationInSec;
		}

        public int DateInSec { get; set; }
        public int DurationInSec { get; set; }
        /// <summary>
        /// Adds DateInSec to midnight at the epoch start, for example 86400 gives one day later and
        /// a negative value a time before it; the result has DateTimeKind.Unspecified and no
        /// time-zone shift is applied.
        /// </summary>
        public DateTime DateAsDatetime()
	    {
	        return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(DateInSec);	       
        }
    }

    /// <summary>
    /// Each instance builds its own dictionary; the five keys are distinct literals, so the Add
    /// calls cannot throw for duplicates.
    /// </summary>
    public class RaceSortOrder {
		public RaceSortOrder( int classOrder, int dateOrder, int nameOrder, int locationOrder, int statusOrder)
		{
			RaceOrder = new Dictionary<string, int>();
			
			RaceOrder.Add("class", classOrder);
			RaceOrder.Add("date", dateOrder);
			// The rank passed as nameOrder is stored under the key "group".
			RaceOrder.Add("group", nameOrder);
			RaceOrder.Add("location", locationOrder);
			RaceOrder.Add("status", statusOrder);
		}
		public Dictionary<string,int> RaceOrder { get; set; }
	}
}
