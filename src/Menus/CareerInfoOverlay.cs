/*
 * Keeps the career money and star labels in sync with the values they show. The Money and Points
 * setters write the label text, and OnEnable reloads both values from the career data.
 * AnimateIncMoneyAndPoints counts the shown values toward new totals, money first and then points.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
    public class CareerInfoOverlay : MonoBehaviour
    {
        public TextMeshProUGUI moneyLabel;
        public TextMeshProUGUI starsLabel;
        public float timeToAnimateIncMoney = 1f;
        public float timeToAnimateIncPoints = 0.5f;

        int money, points;

        // Properties

        public int Money
        {
            // Setting the property updates the label immediately.
            get { return money; }
            set {
                money = value;
                moneyLabel.text = money.ToString();
            }
        }

        public int Points
        {
            get { return points; }
            set {
                points = value;
                starsLabel.text = points.ToString();
            }
        }

        // Public methods

        private void OnEnable()
        {
            UpdateMoney();
            UpdatePoints();
        }

        public void UpdateMoney()
        {
            CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            Money = careerInfo.Money;
        }

        public void UpdatePoints()
        {
            CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            Points = careerInfo.Points;
        }

        public void AnimateIncMoneyAndPoints(int moneyAwarded, int incPoints)
        {
            // Stopping earlier coroutines means a new animation starts from whatever value is
            // currently shown, not from the stored career total.
            StopAllCoroutines();
            StartCoroutine(AnimateIncMoneyAndPointsCoroutine(moneyAwarded, incPoints));
        }

        IEnumerator AnimateIncMoneyAndPointsCoroutine(int moneyAwarded, int incPoints)
        {
            float timer = 0f;
            int iniMoney = money;
            int iniPoints = points;
            int finalMoney = money + moneyAwarded;
            int finalPoints = points + incPoints;
            
            // Example: from 1000 with -300 over one second, the label shows 850 half a second in.
            // The final assignment lands exactly on 700, even when a duration of zero or less
            // means the loop never runs.
            if(moneyAwarded != 0) {
                while(timer < timeToAnimateIncMoney){
                    float dt = Time.deltaTime;
                    timer += dt;
                    float animT = Mathf.Clamp01(timer / timeToAnimateIncMoney);
                    Money = Mathf.RoundToInt(Mathf.Lerp(iniMoney, finalMoney, animT));
    
                    yield return null;
                }
                Money = finalMoney;
            }

            // Points only start animating after the money animation has finished.
            if(incPoints != 0) {
                timer = 0f;
                while(timer < timeToAnimateIncPoints){
                    float dt = Time.deltaTime;
                    timer += dt;
                    float animT = Mathf.Clamp01(timer / timeToAnimateIncPoints);
                    Points = Mathf.RoundToInt(Mathf.Lerp(iniPoints, finalPoints, animT));
    
                    yield return null;
                }
                Points = finalPoints;
            }
        }
    }
}
