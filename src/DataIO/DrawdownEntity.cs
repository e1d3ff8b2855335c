/*
 * Holds a peak and a drawdown as two doubles, without logic.
 */
namespace DataIO {
    public class DrawdownEntity {
        public double Peak { get; set; }
        public double Drawdown { get; set; }
    }
}
