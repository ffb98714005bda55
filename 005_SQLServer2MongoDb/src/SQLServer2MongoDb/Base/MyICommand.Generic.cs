/*
 * Generic ICommand that wraps an action taking a typed parameter and an optional predicate. The
 * WPF command source passes its CommandParameter, which is cast to T before either delegate is
 * called. Without a predicate, the command can run whenever an action was supplied.
 * RaiseCanExecuteChanged lets the owner ask bound controls to query CanExecute again.
 */
using System;
using System.Windows.Input;

namespace SQLServer2MongoDb.Base
{
    public class MyICommand<T> : ICommand
    {
        [field: NonSerialized]
        public event EventHandler CanExecuteChanged = delegate { }; // 実行可否状態が変化したときに発生するイベント
        private Func<T, Boolean> _TargetCanExecuteMethod; // 実行可否状態を調べるメソッド
        private Action<T> _TargetExecuteMethod; // 実行するメソッド

        // コンストラクタ：実行するメソッドを受け取る
        public MyICommand(Action<T> executeMethod)
        {
            _TargetExecuteMethod = executeMethod;
        }
        // コンストラクタ：実行可能かどうかを調べるメソッドと、実行するメソッドを受け取る
        public MyICommand(Action<T> exceuteMethod, Func<T, bool> canExecuteMethod) //コンストラクター
        {
            _TargetExecuteMethod = exceuteMethod;
            _TargetCanExecuteMethod = canExecuteMethod;
        }

        public void RaiseCanExecuteChanged()  // CanExecute()の値が変わったときに、このメソッドを呼ぶ
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        // 実行可否状態を調べる
        Boolean ICommand.CanExecute(Object parameter)
        {
            // 実行可否状態を調べるメソッドが渡されているかどうか
            if (_TargetCanExecuteMethod != null)
            {
                T tParam = (T)parameter;
                return _TargetCanExecuteMethod(tParam);
            }

            // 実行可否状態を調べるメソッドが渡されていないが、実行するメソッドがあるかどうか
            if (_TargetExecuteMethod != null)
                return true;

            // 実行可否状態を調べるメソッドと実行するメソッドの両方が渡されていない場合は、実行不可
            return false;
        }

        // 実行
        void ICommand.Execute(Object parameter)
        {
            // A null parameter is skipped, so the action never receives null.
            if (_TargetExecuteMethod != null)
                if (parameter != null)
                    _TargetExecuteMethod((T)parameter);
        }
    }

}
