/*
 * Three rule levels, from Conservative (value 0) to Experimental (value 2).
 */
namespace AlreTro {
	public enum RuleSet {
		Conservative,
		Aggressive,
	    Experimental,
	}
}
