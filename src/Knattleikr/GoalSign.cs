namespace PeldeBex.Knattleikr
{
    // A goal sign's text taken apart by GoalText.TryParse, so Format can put it back with a new score.
    internal struct GoalSign
    {
        public string Lead;
        public string Rest;
        public int Score;
        public string Side;
    }
}
