/*
 * Parameterless ICommand that wraps an Action and an optional Func<bool>, ignoring the command
 * parameter in both CanExecute and Execute. The two-argument constructor chains to the
 * one-argument one, so the action is stored there first. Callers invoke RaiseCanExecuteChanged
 * whenever the predicate's answer may have changed.
 */
using System;
using System.Windows.Input;

namespace SQLServer2MongoDb.Base
{
    public class MyICommand : ICommand
    {
        [field: NonSerialized]
        public event EventHandler CanExecuteChanged = delegate { }; // 実行可否状態が変化したときに発生するイベント
        private Func<bool> _TargetCanExecuteMethod; // 実行可否状態を調べるメソッド
        private Action _TargetExecuteMethod; // 実行するメソッド

        // コンストラクタ：実行するメソッドを受け取る
        public MyICommand(Action executeMethod)
        {
            _TargetExecuteMethod = executeMethod;
        }
        // コンストラクタ：実行するメソッド、および、実行可否状態を調べるメソッドを受け取る
        public MyICommand(Action executeMethod, Func<bool> canExecuteMethod)
            : this(executeMethod)
        {
            _TargetCanExecuteMethod = canExecuteMethod;
        }

        public void RaiseCanExecuteChanged() // CanExecute()の値が変わったときに、このメソッドを呼ぶ
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        // 実行可否状態を調べる
        bool ICommand.CanExecute(object parameter)
        {
            // 実行可否状態を調べるメソッドが渡されているかどうか
            if (_TargetCanExecuteMethod != null)
                return _TargetCanExecuteMethod.Invoke();

            // 実行可否状態を調べるメソッドが渡されていないが、実行するメソッドがあるかどうか
            if (_TargetExecuteMethod != null)
                return true;

            // 実行可否状態を調べるメソッドと実行するメソッドの両方が渡されていない場合は、実行不可
            return false;
        }

        // 実行
        void ICommand.Execute(object parameter)
        {
            // Runs the action without consulting the predicate; checking CanExecute first is left
            // to the command source.
            if (_TargetExecuteMethod != null)
                _TargetExecuteMethod.Invoke();
        }
    }
}
