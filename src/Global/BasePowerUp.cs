/// <summary>
/// Base for per-player power-ups. It keeps the owning player and a one-shot triggered flag, and
/// provides a factory that maps each listed PowerUpType to its concrete class. Subclasses call the
/// base TriggerPowerUp to gate their effect, since it returns true only the first time. Update,
/// PowerUpAcquired and ReleasePowerUp do nothing unless overridden.
/// </summary>
public abstract class BasePowerUp
{
    public abstract PowerUpType Type { get; }

    protected LogicPlayer player;
	protected bool triggered;

    public LogicPlayer Player { get { return player; } }
	public bool Triggered { get { return triggered; } }

	public BasePowerUp(LogicPlayer player)
	{
		this.player = player;
	}

    public virtual void Update(float dt)
    {

    }

    public virtual void PowerUpAcquired(LogicPlayer player)
	{

	}

	public virtual bool TriggerPowerUp()
	{
		// The old flag is read before it is set, so the first call returns true and every later
		// call returns false.
		var retVal = !triggered;
		triggered = true;

		return retVal;
	}

    public virtual void ReleasePowerUp()
	{

	}

	static public BasePowerUp CreatePowerUp(PowerUpType type, LogicPlayer player)
	{
		BasePowerUp retVal = null;

		switch (type)
		{
			case PowerUpType.Boost:
				{
					retVal = new BoostPowerUp(player);
					break;
				}

			case PowerUpType.EightBall:
				{
					retVal = new Ball8PowerUp(player);
					break;
				}

			case PowerUpType.Missile:
				{
					retVal = new MissilePowerUp(player);
					break;
				}

			case PowerUpType.Spring:
				{
					retVal = new SpringTrapPowerUp(player);
					break;
				}

			case PowerUpType.Repair:
				{
					retVal = new RepairPowerUp(player);
					break;
				}

			case PowerUpType.Shield:
                {
                    retVal = new ShieldPowerUp(player);
                    break;
                }

            case PowerUpType.Magnet:
                {
                    retVal = new MagnetPowerUp(player);
                    break;
                }

            case PowerUpType.EMP:
                {
                    retVal = new EMPPowerUp(player);
                    break;
                }

			// Types without a case, such as Invalid, produce null, so callers get no power-up
			// object for them.
			default:
				break;
		}

		return retVal;
	}
}
